/*
 * Finds devices on the local networks by broadcasting a fixed ASCII probe over UDP and parsing the
 * newline-separated replies, and keeps a table of live connections keyed by known-meter id.
 * StartMonitoring sets the running flag and starts two loops. The listen loop reads replies from
 * the shared UdpClient. The scan loop re-checks each tracked device once per scan period. Both
 * loops end once running is cleared or a later StartMonitoring bumps the loop id. Each reply goes
 * through ProcessPingReponse, which records host and firmware and hands supported devices to
 * FoundDevice, which connects and raises DeviceFound. A device whose last response is older than
 * one and a half scan periods is removed and DeviceLost is raised. Hide, unhide and forget events
 * from the known-meter manager, and network address changes, feed into the same ping and removal
 * paths.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace BrireTo.SDK.LDConnectionStd.Monitors
{
    /// <summary>
    /// One instance owns a single UdpClient, which is used both to send broadcast probes and to
    /// read their replies.
    /// </summary>
    public class UdpMonitor : IMonitor, IDisposable
    {
        /// <summary>
        /// Raised from FoundDevice while _mutex is held. It fires for a newly connected device and
        /// again when a known device turns up at a different host or port.
        /// </summary>
        public event EventHandler<ConnectionEventArgs> DeviceFound;
        /// <summary>
        /// Raised from RemoveDevice under _mutex before the entry is dropped. The Task this handler
        /// returns is not awaited, so removal and disposal of the connection go on right after the
        /// call.
        /// </summary>
        public event AsyncEventHandler<ConnectionEventArgs> DeviceLost;
        /// <summary>
        /// Raised by Is831cWithSecurityEnabled with a connection built only from the reply fields,
        /// not connected, so the device never enters _foundDevices.
        /// </summary>
        public event EventHandler<ConnectionEventArgs> UnsupportedDeviceDetected;

        /// <summary>
        /// Destination port for broadcast probes and for unicast probes to a single device.
        /// </summary>
        private const ushort UDP_PORT = 3890;

        /// <summary>
        /// Guards _foundDevices while devices are added, removed or snapshotted; _serverMutex is
        /// taken only while _broadcasts is rebuilt.
        /// </summary>
        private object _mutex = new object();
        private object _serverMutex = new object();
        /// <summary>
        /// Guards only the _refreshing flag, so two Refresh calls cannot both start a ping burst.
        /// </summary>
        private object _lockable = new object();
        private bool _running;
        private bool _listenStopped; // once the "listen()" thread doesn't refernce this SettingsManager anymore, set this to true.
        private bool _pingStopped; // once the "scan()" thread doesn't refernce this SettingsManager anymore, set this to true.
        /// <summary>
        /// Payload sent in every probe; a received datagram whose text equals it is not parsed as a
        /// device reply.
        /// </summary>
        private readonly byte[] _udpPacket = System.Text.Encoding.ASCII.GetBytes("LDHVM");
        /// <summary>
        /// Scan period in seconds, replaced by the "ScanPeriod" option (default 15). A value of 0
        /// or less means no scan loop is started. The value also sets the staleness limit of 1.5
        /// periods used by RemoveDeviceIfFailedToRespond.
        /// </summary>
        private int _scanPeriod = 1;
        private bool _slmServerCompatibility;
        private UdpClient _server;
        /// <summary>
        /// True from the start of a Refresh burst until five seconds after its first ping; a
        /// Refresh call made meanwhile does nothing.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Lets one rebuild run per burst of address-change notifications; further notifications
        /// are ignored until that rebuild has pinged.
        /// </summary>
        private bool _changingNetwork;
        /// <summary>
        /// Generation counter, incremented on every StartMonitoring. Loops carry the value they
        /// were started with and exit once it no longer matches.
        /// </summary>
        private int _curLoopId;

        /// <summary>
        /// Broadcast endpoints on UDP_PORT for every interface; replaced wholesale on network
        /// changes and also used by IsInNetworks to decide whether a host is local.
        /// </summary>
        List<IPEndPoint> _broadcasts = new();
        /// <summary>
        /// Live connections by known-meter id; an id appears here only after a successful Connect
        /// in FoundDevice.
        /// </summary>
        Dictionary<int, ILDConnection> _foundDevices = new Dictionary<int, ILDConnection>();
        /// <summary>
        /// Last response time per id. FoundDevice adds an entry even when Connect fails, so ids
        /// here can be missing from _foundDevices; Scan logs such ids as excluded.
        /// </summary>
        Dictionary<int, DateTime> _devicesPonged = new Dictionary<int, DateTime>();
        Dictionary<int, string> _deviceFirmwareVersion = new Dictionary<int, string>();
        /// <summary>
        /// Last address a reply came from, per id. Entries are kept when a device is removed, so
        /// Include can re-ping a hidden or forgotten device later.
        /// </summary>
        Dictionary<int, string> _discoveredHosts = new Dictionary<int, string>();
        /// <summary>
        /// Firmware version per endpoint (address plus the TCP port derived from the security
        /// level), used by PingEndpoint to choose between a UDP probe and a status query.
        /// </summary>
        Dictionary<EndpointEntry, string> _endpointFirmwareVersion = new Dictionary<EndpointEntry, string>();
        INetworkStatusInfo _networkInfo;
        IDeviceInfoQueryService _deviceQuery;
        public KnownMeterManager _deviceManager;
        IPersistenceManager _options;
        private readonly IPlatformInfo _platformInfo;
        /// <summary>
        /// Leaves the monitor stopped, with both stop flags true, so StopMonitoring before any
        /// StartMonitoring returns at once.
        /// </summary>
        public UdpMonitor(KnownMeterManager devMan, INetworkStatusInfo networkInfo, IDeviceInfoQueryService deviceQuery, IPlatformInfo platformInfo)
        {
            _deviceManager = devMan;
            _options = _deviceManager.PersistenceManager;
            _deviceManager.Hidden += _deviceManager_Hidden;
            _deviceManager.Unhidden += _deviceManager_Unhidden;
            _deviceManager.Forgotten += _deviceManager_Forgotten;
            // The client is not bound here; its first Send binds it to a local port, and replies
            // to that port are what ListenLoop reads.
            _server = ConfigureClient();
            _slmServerCompatibility = _options.Get<bool>("Options", "SLM Server Compatibility", defVal: false);
            _networkInfo = networkInfo;
            _deviceQuery = deviceQuery;
            _platformInfo = platformInfo;
            _scanPeriod = _options.Get<int>("Options", "ScanPeriod", defVal: 15);
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            // Must come after _networkInfo is assigned, because SetupBroadcastAddresses reads it.
            _broadcasts = SetupBroadcastAddresses();
            _running = false;
            _pingStopped = true;
            _listenStopped = true;
        }

        /// <summary>
        /// Copies the connections under _mutex so that handlers run outside the lock while
        /// FoundDevice or RemoveDevice can change the table. All handlers then run concurrently. If
        /// any handler throws, the returned task faults only after every handler has finished.
        /// </summary>
        public async Task ScheduleTrigger(Func<ILDConnection, Task> handler)
        {
            List<ILDConnection> connections;
            lock (_mutex)
                connections = _foundDevices.Values.ToList();
            await Task.WhenAll(connections.Select(connection => handler(connection)));
        }

        /// <summary>
        /// Starts a ping to the last address seen for the id without awaiting it, then drops the
        /// current connection. A later reply can rediscover the device with a fresh connection.
        /// </summary>
        private void _deviceManager_Forgotten(object? sender, KnownMeterEntry e)
        {
            Include(e.Id);
            RemoveDevice(e.Id);
        }

        private void _deviceManager_Hidden(object? sender, KnownMeterEntry e)
        {
            RemoveDevice(e.Id);
        }

        private void _deviceManager_Unhidden(object? sender, KnownMeterEntry e)
        {
            Include(e.Id);
        }

        /// <summary>
        /// Sets every recorded response time to now, which postpones removal by
        /// RemoveDeviceIfFailedToRespond for a further 1.5 scan periods. The loop writes to the
        /// dictionary while enumerating a copy of it.
        /// </summary>
        public void RefreshDevicesPonged()
        {
            foreach (var key in _devicesPonged.ToList())
                _devicesPonged[key.Key] = DateTime.Now;
        }

        /// <summary>
        /// Does nothing for an id from which no reply has ever been parsed, because only
        /// ProcessPingReponse fills _discoveredHosts.
        /// </summary>
        private void Include(int id)
        {
            if (_discoveredHosts.TryGetValue(id, out var host))
            {
                _ = PingEndpoint(id, new EndpointEntry(host));
            }
        }

        /// <summary>
        /// Broadcast must be enabled for Send to reach broadcast addresses. The 2000 ms receive
        /// timeout bounds the blocking Receive in PingDevice.
        /// </summary>
        private UdpClient ConfigureClient()
        {
            return new UdpClient()
            {
                MulticastLoopback = false,
                EnableBroadcast = true,
                Client = { ReceiveTimeout = 2000 },
            };
        }

        /// <summary>
        /// The set drops duplicate endpoints; for example, two interfaces that both report the same
        /// broadcast address give one endpoint on UDP_PORT.
        /// </summary>
        private List<IPEndPoint> SetupBroadcastAddresses()
        {
            var addressList = _networkInfo.AvailableBroadcastAddresses;

            HashSet<IPEndPoint> addresses = new HashSet<IPEndPoint>();
            addresses.Clear();
            foreach (var address in addressList)
            {
                addresses.Add(new IPEndPoint(address, UDP_PORT));
            }
            return addresses.ToList();
        }

        /// <summary>
        /// Waits three seconds for addresses to settle, rebuilds the broadcast list under
        /// _serverMutex, then broadcasts so devices on the new networks answer.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (!_changingNetwork)
            {
                _changingNetwork = true;
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    lock (_serverMutex)
                    {
                        _broadcasts = SetupBroadcastAddresses();
                    }
                    Ping();
                    _changingNetwork = false;
                });
            }
        }

        /// <summary>
        /// Does nothing unless monitoring is running; errors are written to the console and
        /// swallowed. For a new id it connects and, only if the connection succeeds, stores it and
        /// raises DeviceFound. For a known id whose host or port changed, it updates the connection
        /// in place and raises DeviceFound again. Otherwise it only refreshes the response time.
        /// </summary>
        private void FoundDevice(string ipAddress, ushort port, MeterType type, string serialNumber, string version, 
            bool sslCapable = false, Security security = Security.Off)
        {
            lock (_mutex)
            {
                if (_running)
                {
                    try
                    {
                        // The id comes from the manager for the type and serial pair, so a meter
                        // keeps the same id when its address changes.
                        var id = _deviceManager.GetNonFixedSite(type, serialNumber).Id;
                        if (_foundDevices?.ContainsKey(id) == false)
                        {
                            // The secure-communication option is read from the container's
                            // IPersistenceManager rather than from _options.
                            var options = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetService<IPersistenceManager>();
                            // Example: an SSL-capable device with UseSecureComm on is moved to the
                            // default secure port, which in turn makes useSecure true in the
                            // parameters below.
                            if (options.Get<bool>("Security", "UseSecureComm", false) && sslCapable)
                                port = SlmConstants.DefaultSecurePort;
                            var connection = new Models.Connection(new ConnectionParams()
                            {
                                connectionType = ConnectionType.UDP,
                                deviceType = TaldeFen.GetDeviceTypeFromMeterType(type),
                                meterType = type,
                                serialNumber = serialNumber,
                                firmwareVersion = version,
                                hldVersion = String.Empty,
                                host = ipAddress,
                                port = port,
                                useSecure = sslCapable && SlmConstants.DefaultSecurePort == port,
                                useDefaultPort = true, // indicates this in the discovered local LAN list not a custom host
                                isSslCapable = sslCapable,
                                isSslRequired = security != Security.Off,
                                isAuthRequired = Security.Http == security || Security.AuthRequired == security,
                                security = security,
                                id = id
                            });
                            // Only a successful connect adds the device; after a failure the id
                            // stays out of _foundDevices, so the next reply tries the connect
                            // again.
                            using (JsonResponse result = connection.Connect())
                            {
                                if (result?.Success == true)
                                {
                                    connection.RefreshAllKeys();
                                    DeviceFound?.Invoke(this, new ConnectionEventArgs(connection, ConnectionState.Found, ConnectionEvent.Generic));
                                    Console.WriteLine($"Detected {connection.ModelKey} at {connection.Host}:{connection.Port}");
                                    _foundDevices.Add(id, connection);
                                }
                            }
                            // The response time is recorded whether or not the connect succeeded.
                            if (_devicesPonged.ContainsKey(id))
                                _devicesPonged[id] = DateTime.Now;
                            else
                                _devicesPonged.Add(id, DateTime.Now);
                        }
                        else
                        {
                            // In this branch the response time is not refreshed; only an unchanged
                            // host and port refreshes it.
                            if ((_foundDevices[id].Host != ipAddress) || (_foundDevices[id].Port != port))
                            {
                                ILDConnection connection = _foundDevices[id];
                                connection.Port = port;
                                connection.Host = ipAddress;
                                connection.UseSecureComm = sslCapable && SlmConstants.DefaultSecurePort == port;
                                connection.UseDefaultPort = true; // indicates this in the discovered local LAN list not a custom host
                                connection.IsSslCapable = sslCapable;
                                connection.IsSslRequired = security != Security.Off;
                                connection.IsAuthRequired = Security.Http == security || Security.AuthRequired == security;
                                connection.Security = security;
                                Console.WriteLine($"Detected {connection.ModelKey} at {connection.Host}:{connection.Port}");
                                DeviceFound?.Invoke(this, new ConnectionEventArgs(connection, ConnectionState.Found, ConnectionEvent.Generic));
                            }
                            else
                                _devicesPonged[id] = DateTime.Now;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Clears both stop flags before starting the loops, so that StopMonitoring waits for them.
        /// When the scan period is 0 or less, _pingStopped stays true, because no scan loop will
        /// ever set it. Always returns a completed true.
        /// </summary>
        public Task<bool> StartMonitoring()
        {
            if (disposedValue)
                throw new ObjectDisposedException("This UDP monitor has already been disposed.");
            _running = true;
            _listenStopped = false;
            Refresh();
            // Bumping the generation before the loops start makes any loops left from an earlier
            // start exit on their next check.
            _curLoopId++;
            if (_scanPeriod > 0)
            {
                _pingStopped = false;
                Task.Run(async () => await ScanLoop(_curLoopId));
            }
            Task.Run(async () => await ListenLoop(_curLoopId));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Clearing _running makes both loops leave on their next check, and disposing the client
        /// ends reads on it. The method then spins on a worker thread until both loops have set
        /// their stop flags.
        /// </summary>
        public async Task StopMonitoring()
        {
            Console.WriteLine("Stopping monitoring of UDP connections.");
            _running = false;
            _server?.Dispose();
            _server = null;
            await Task.Run(() =>
            {
                do
                {
                } while (!_listenStopped || !_pingStopped);
            });
        }

        /// <summary>
        /// Broadcasts at 0, 5, 30 and 60 seconds (delays of 5, 25 and 30 seconds), stopping early
        /// once monitoring stops. _refreshing is cleared after the second ping, so a Refresh after
        /// about five seconds can start an overlapping burst.
        /// </summary>
        public void Refresh()
        {
            if (_running)
            {
                bool doit = false;
                lock (_lockable)
                {
                    if (!_refreshing)
                    {
                        _refreshing = true;
                        doit = true;
                    }
                }
                if (doit)
                {
                    Task.Run(async () =>
                    {
                        Ping();
                        if (!_running)
                        {
                            lock (_lockable)
                            {
                                _refreshing = false;
                            }
                            return;
                        }
                        await Task.Delay(5000);
                        lock (_lockable)
                        {
                            _refreshing = false;
                        }
                        Ping();
                        if (!_running)
                            return;
                        await Task.Delay(25000);
                        Ping();
                        if (!_running)
                            return;
                        await Task.Delay(30000);
                        Ping();
                    });
                }
            }
        }

        /// <summary>
        /// Sends the probe to every broadcast endpoint. If StopMonitoring has nulled the client, a
        /// new one is created here, so after a restart the listen loop reads from this new client.
        /// A failure on one endpoint is logged and the remaining endpoints are still tried.
        /// </summary>
        public void Ping()
        {
            if (_running)
            {
                try
                {
                    if (_server == null)
                        _server = ConfigureClient();
                    Console.WriteLine("UDP Ping()");
                    foreach (var endpoint in _broadcasts.ToList())
                    {
                        try
                        {
                            LogFileStd.WriteLog(() => "Attempting to Ping: " + endpoint.ToString(), Logging, LogLevel.Debug, LogOutputType.LogFile);
                            _server?.Send(_udpPacket, _udpPacket.Length, endpoint);
                        }
                        catch (Exception ex)
                        {
                            LogFileStd.WriteLog(() => "Failed to Ping: " + endpoint.ToString(), Logging, LogLevel.Debug, LogOutputType.LogFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns true only if the device answered. Hosts that do not parse as an IP address, or
        /// that lie outside the broadcast networks, return false without any removal. With
        /// dontRemove false, a failed ping or a stale response time removes the device.
        /// </summary>
        public async Task<bool> PingDevice(int id, bool dontRemove = false)
        {
            bool didDeviceRespond = false;
            bool removeIfNotResponding = !dontRemove;
            if (_running)
            {
                try
                {
                    if (_foundDevices.TryGetValue(id, out ILDConnection connection))
                    {
                        Console.WriteLine($"UDPMonitor.cs; PingDevice(); id = {id}");
                        if (IPAddress.TryParse(connection.Host, out IPAddress ipAdd) && ipAdd.IsInNetworks(_broadcasts))
                        {
                            try
                            {
                                if (_deviceFirmwareVersion.TryGetValue(id, out string fwVer) && fwVer.VersionGreaterOrEqualTo(4, 0, 5, 0))
                                {
                                    IPEndPoint ep = new IPEndPoint(ipAdd, UDP_PORT);
                                    LogFileStd.WriteLog(() => "Attempting to Ping: " + $"{id} at {connection.Host}:{connection.Port}", Logging, LogLevel.Debug, LogOutputType.LogFile);
                                    // A separate short-lived client is used so that the reply is
                                    // read here and not by ListenLoop from the shared client.
                                    // Receive throws after the 2000 ms timeout, which is handled
                                    // by the catch below.
                                    using (var server = ConfigureClient())
                                    {
                                        server.Send(_udpPacket, _udpPacket.Length, ep);
                                        var clientRequestData = server.Receive(ref ep);
                                        // The result is whether ProcessPingReponse accepted the
                                        // reply. Acceptance also refreshes the response time
                                        // through FoundDevice.
                                        didDeviceRespond = await ProcessPingReponse(clientRequestData, ep);
                                    }
                                }
                                else
                                {
                                    JObject res = await _deviceQuery.GetMeterStatus(connection.Host);
                                    JObject status = (JObject)res?["Status"];
                                    // A status answer counts only when both its serial number and
                                    // its model match the connection.
                                    if (connection.SerialNumber == (string)status?["sSerialNumber"])
                                    {
                                        if (TaldeFen.GetModelFromMeterType(connection.MeterType) == (string)status?["sModel"])
                                        {
                                            _devicesPonged[id] = DateTime.Now;
                                            didDeviceRespond = true;
                                        }
                                    }
                                }
                                // rePing is false here so that the staleness check cannot call
                                // PingDevice again.
                                if (removeIfNotResponding)
                                    await RemoveDeviceIfFailedToRespond(id, rePing: false);
                            }
                            catch (Exception ex)
                            {
                                LogFileStd.WriteLog(() => "Failed to Ping: " + $"{id} at {connection.Host}:{connection.Port} Error: {ex.ToFullExceptionString(int.MaxValue)}", Logging, LogLevel.Debug, LogOutputType.LogFile);
                                if (removeIfNotResponding)
                                    RemoveDevice(id);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + ex.StackTrace);
                }
            }
            return didDeviceRespond;
        }

        private async Task PingEndpoint(int id, EndpointEntry endpoint)
        {
            if (_running)
            {
                try
                {
                    if (_server == null)
                        _server = ConfigureClient();
                    if (IPAddress.TryParse(endpoint.Host, out IPAddress ipAdd) && ipAdd.IsInNetworks(_broadcasts))
                    {
                        Console.WriteLine($"UDP PingEndpoint(): {endpoint}");
                        try
                        {
                            IPEndPoint ep = new IPEndPoint(ipAdd, UDP_PORT);
                            LogFileStd.WriteLog(() => "Attempting to Ping: " + endpoint.ToString(), Logging, LogLevel.Debug, LogOutputType.LogFile);
                            if (_endpointFirmwareVersion.TryGetValue(endpoint, out string fwVer) && fwVer.VersionGreaterOrEqualTo(4, 0, 5, 0))
                            {
                                _server?.Send(_udpPacket, _udpPacket.Length, ep);
                            }
                            else
                            {
                                JObject res = await _deviceQuery.GetMeterStatus(endpoint.Host);
                                _ = (JObject)res?["Status"];
                                if (_devicesPonged.ContainsKey(id))
                                    _devicesPonged[id] = DateTime.Now;
                                // Runs right after the response time was refreshed, so it removes
                                // nothing for an id that has an entry.
                                await RemoveDeviceIfFailedToRespond(id, rePing: false);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogFileStd.WriteLog(() => "Failed to Ping: " + endpoint.ToString() + "\n" + ex.ToFullExceptionString(int.MaxValue), Logging, LogLevel.Debug, LogOutputType.LogFile);
                            RemoveDevice(id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Builds the meter key from the model and serial in the connection's cached status and
        /// compares it with key. When the cached status has no model, a "Busy" result also counts
        /// as a match.
        /// </summary>
        private bool ResponseMatchesTarget(ILDConnection conn, string key)
        {
            bool ret = false;
            string model = (string)conn.CachedStatusJsonObject?["Status"]?["sModel"];
            if (!string.IsNullOrEmpty(model))
            {
                string sn = (string)conn.CachedStatusJsonObject["Status"]["sSerialNumber"];
                string devKey = MeterKeyProvider.GetMeterKey(TaldeFen.GetMeterTypeFromModel(model), sn);
                ret = key == devKey;
            }
            else
            {
                if ((string)conn.CachedStatusJsonObject?["Result"] == "Busy")
                    ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Pings the ids one after another. Ids with a response time but no live connection are
        /// only logged.
        /// </summary>
        async Task Scan(IEnumerable<int> ids)
        {
            Console.WriteLine("Testing known UDP connections");
            foreach (var id in ids)
            {
                try
                {
                    if (_foundDevices.TryGetValue(id, out ILDConnection connection))
                    {
                        LogFileStd.WriteLog($"Pinging {id} at {connection.Host}:{connection.Port}...", Logging, LogLevel.Debug, LogOutputType.LogFile);
                        await PingEndpoint(id, new EndpointEntry(connection));
                    }
                    else
                        LogFileStd.WriteLog($"{id} is marked as \"excluded\" or \"Don't ping\".", Logging, LogLevel.Debug, LogOutputType.LogFile);
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    LogFileStd.WriteLog($"Pinging {id} threw and exception {msg}.", Logging, LogLevel.Debug, LogOutputType.LogFile);
                }
            }
        }

        /// <summary>
        /// A device is stale when its last response is older than 1.5 scan periods; for example,
        /// 22.5 seconds for a period of 15. With rePing, one PingDevice that does not remove
        /// anything is tried first, and the device is kept if that ping answers. Ids without a
        /// recorded response time are never removed here.
        /// </summary>
        async Task RemoveDeviceIfFailedToRespond(int id, bool rePing = true)
        {
            if (_devicesPonged.ContainsKey(id)
                            && _devicesPonged[id] < DateTime.Now - TimeSpan.FromSeconds(_scanPeriod * 1.5))
            {
                try
                {
                    if (_devicesPonged.ContainsKey(id))
                    {
                        if (!(rePing && await PingDevice(id, dontRemove: true)))
                            RemoveDevice(id);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// DeviceLost is raised before the entry is removed and the connection disposed. The
        /// response time is dropped only together with a live connection, and _discoveredHosts is
        /// left as it is.
        /// </summary>
        private void RemoveDevice(int id)
        {
            lock (_mutex)
            {
                if (_foundDevices.TryGetValue(id, out ILDConnection connection))
                {
                    DeviceLost?.Invoke(this, new ConnectionEventArgs(connection, ConnectionState.Lost, ConnectionEvent.Generic));
                    Console.WriteLine($"{ConnectionType} Lost {connection.ModelKey} at {connection.Host}:{connection.Port}");
                    _foundDevices.Remove(id);
                    _devicesPonged.Remove(id);
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Each pass copies the ids, starts Scan without awaiting it, and waits one scan period. It
        /// then starts a staleness check, not awaited, for each copied id. Only the loop of the
        /// current generation sets _pingStopped when it exits.
        /// </summary>
        async Task ScanLoop(int loopId)
        {
            while (_running && loopId == _curLoopId)
            {
                try
                {
                    var ids = _devicesPonged.Keys.ToList();
                    if (_networkInfo.IsNetworkAvailable)
                    {
                        try
                        {
                            // Running Scan in the background keeps a slow ping from stretching the
                            // scan period.
                            Scan(ids).SafeFireAndForget();
                        }
                        catch (Exception ex)
                        {
                            string msg = ex.Message;
                            LogFileStd.WriteLog($"Unhandled exception thrown during UDP Scan Loop {msg}.",
                                Logging, LogLevel.Debug, LogOutputType.LogFile);
                        }
                    }
                    else
                    {
                        LogFileStd.WriteLog("Network is not available.", Logging, LogLevel.Debug, LogOutputType.LogFile);
                    }
                    // Example: a period of 15 gives up to 30 waits of 500 ms, cut short by a stop
                    // or by a newer generation.
                    for (int i = 0; ((i < (_scanPeriod * 2)) && (loopId == _curLoopId) && _running); i++)
                    {
                        // Conditionally sleep at most another half second to balance resposiveness
                        //   with immidiate scheduling of the next scan.
                        await Task.Delay(500);
                    }
                    foreach (int id in ids)
                    {
                        _ = RemoveDeviceIfFailedToRespond(id);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: " + ex.Message);
                }
            }

            if (loopId == _curLoopId)
                _pingStopped = true;
        }

        /// <summary>
        /// Reply lines are read in order as serial, host, model, security level and firmware
        /// version; NUL characters are stripped and each line is trimmed. Returns false for an echo
        /// of the probe, for a meter the manager says not to report, or for an unsupported secured
        /// device. Otherwise returns true after handing the device to FoundDevice.
        /// </summary>
        private async Task<bool> ProcessPingReponse(byte[] clientRequestData, IPEndPoint clientEP)
        {
            bool reported = false;
            try
            {
                string receiveData = Encoding.UTF8.GetString(clientRequestData);
                string addr = clientEP.Address.ToString();
                var ep = new EndpointEntry(addr);
                if (receiveData != "LDHVM")
                {
                    string sn = string.Empty;
                    string host = string.Empty;
                    string model = string.Empty;
                    string key = string.Empty;
                    string version = string.Empty;
                    MeterType type = MeterType.Unknown;
                    Security security = Security.Off;
                    reported = true;
                    receiveData = receiveData.Trim();
                    string[] discoverData = receiveData.Split('\n').Select(s => s.Replace("\0", "").Trim()).ToArray();
                    if (discoverData.Length >= 1 && !string.IsNullOrEmpty(discoverData[0].ToString()))
                        sn = discoverData[0].ToString();
                    if (discoverData.Length >= 2 && !string.IsNullOrEmpty(discoverData[1].ToString()))
                        host = discoverData[1].ToString();
                    if (discoverData.Length >= 3 && !string.IsNullOrEmpty(discoverData[2].ToString()))
                    {
                        model = discoverData[2].ToString();
                        type = TaldeFen.GetMeterTypeFromModel(model);
                        key = MeterKeyProvider.GetMeterKey(type, sn);
                        // Track what we've disovered, but don't see, via TCP.
                        if (type != MeterType.Unknown)
                            _discoveredHosts[_deviceManager.AddDiscovered(type, sn)] = addr;
                        // The manager's decision to not report this type and serial suppresses the
                        // rest of the handling.
                        if (!_deviceManager.ShouldReportNonFixedSite(type, sn))
                        {
                            LogFileStd.WriteLog($"{key} is marked as \"Don't Ping\".", Logging, LogLevel.Debug, LogOutputType.LogFile);
                            reported = false;
                        }
                    }
                    if (reported)
                    {
                        if (discoverData.Length >= 4 && !string.IsNullOrEmpty(discoverData[3].ToString()))
                            security = (Security)Convert.ToUInt32(discoverData[3].ToString());
                        // With no model line, or a model that does not map to a type, the type is
                        // asked from the meter itself. A result that is still unknown becomes
                        // UnsupportedMeter.
                        if (type == MeterType.Unknown)
                            type = await _deviceQuery.GetMeterType(addr, false);
                        if (type == MeterType.Unknown || (int)type == -1)
                            type = MeterType.UnsupportedMeter;
                        // Example: security Off gives the default non-secure port; any other level
                        // gives the default secure port.
                        ushort discoveredTcpPort = security == Security.Off ? SlmConstants.DefaultNonSecurePort : SlmConstants.DefaultSecurePort;
                        if (Is831cWithSecurityEnabled(type, security, sn, host))
                        {
                            reported = false;
                        }
                        else
                        {
                            // Registered again with the final type, which can differ from the type
                            // derived from the model line when it was resolved by a query.
                            int id = _deviceManager.AddDiscovered(type, sn);
                            _discoveredHosts[id] = addr;
                            if (_deviceManager.ShouldReportNonFixedSite(type, sn))
                            {
                                // A fifth line carries the firmware version, stored per id and per
                                // endpoint with its TCP port; without it, the version is read from
                                // the "fw_ver" status field.
                                if (discoverData.Length > 4)
                                {
                                    version = discoverData[4];
                                    if (_deviceFirmwareVersion.ContainsKey(id))
                                    {
                                        _deviceFirmwareVersion[id] = version;
                                    }
                                    else
                                    {
                                        _deviceFirmwareVersion.Add(id, version);
                                    }
                                    ep.Port = discoveredTcpPort;
                                    if (_endpointFirmwareVersion.ContainsKey(ep))
                                    {
                                        _endpointFirmwareVersion[ep] = version;
                                    }
                                    else
                                    {
                                        _endpointFirmwareVersion.Add(ep, version);
                                    }
                                }
                                else
                                {
                                    JObject res = await _deviceQuery.GetMeterStatus(addr);
                                    JObject status = (JObject)res?["Status"];
                                    version = status?["fw_ver"]?.ToString();
                                }
                                bool sslCapable = version.VersionGreaterOrEqualTo(4, 1, 0, 0) && type == MeterType.LegacyMeter;
                                // Always use the port discovered rather than trust the OPTIONS
                                FoundDevice(addr, discoveredTcpPort, type, sn, version, sslCapable, security);
                            }
                            else
                            {
                                reported = false;
                            }
                        }
                    }
                }
                else
                    LogFileStd.WriteLog($"{clientEP.Address}:{clientEP.Port} is marked as 'Don't Ping'.", Logging, LogLevel.Debug, LogOutputType.LogFile);
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog($"Listing to {clientEP.Address}:{clientEP.Port} threw an exception {ex.Message}.", Logging, LogLevel.Debug, LogOutputType.LogFile);
            }
            return reported;
        }


        /// <summary>
        /// Determines whether a discovered M831C has its security enabled on iOS mobile, where
        /// that is not supported, and reports it as an unsupported device.
        /// </summary>
        /// <param name="type">The meter type</param>
        /// <param name="security">The security level</param>
        /// <returns>True if an unsupported 831c with security enabled was detected and reported, false otherwise.</returns>
        private bool Is831cWithSecurityEnabled(MeterType type, Security security, string serNum, string host)
        {
            // 831c with security enabled...escape!!! not supported
            if (type == MeterType.LegacyMeter && _platformInfo.IsIosMobile() && security != Security.Off)
            {
                LogFileStd.WriteLog(
                    () => $"Detected unsupported M831C with security enabled on iOS mobile. Security level: {security}",
                    Logging, LogLevel.Debug, LogOutputType.LogFile);
                var unsupportedConnection = new Models.Connection(new ConnectionParams()
                {
                    meterType = type,
                    security = security,
                    serialNumber = serNum,
                    host = host,
                });
                UnsupportedDeviceDetected?.Invoke(this, new ConnectionEventArgs(unsupportedConnection, ConnectionState.Found, ConnectionEvent.SecureMode));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Polls Available so the loop never blocks on a read. Each datagram is processed without
        /// awaiting, so the next read is not held up by network queries. When nothing is waiting,
        /// or the network is down, it sleeps one second.
        /// </summary>
        async Task ListenLoop(int loopId)
        {
            var clientEP = new IPEndPoint(IPAddress.Any, 0);
            while (_running && _curLoopId == loopId)
            {
                // A socket error, or the client disposed by a stop between the checks, ends only
                // this pass; the loop goes on while running and sets _listenStopped below.
                try
                {
                    if (_networkInfo.IsNetworkAvailable)
                    {
                        if (_server?.Available > 0)
                        {
                            var clientRequestData = _server?.Receive(ref clientEP);
                            if (_running)
                                _ = ProcessPingReponse(clientRequestData, clientEP);
                            else
                                LogFileStd.WriteLog("UDPMonitor is no longer running.", Logging, LogLevel.Debug, LogOutputType.LogFile);
                        }
                        else
                            await Task.Delay(1000);
                    }
                    else
                    {
                        await Task.Delay(1000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: " + ex.Message);
                }
            }
            // Set however the loop ended, whatever its generation.
            _listenStopped = true;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Clears _running, so running loops exit, unhooks every event it subscribed to, and
        /// disposes the client and every live connection. disposedValue makes repeated calls do
        /// nothing, and StartMonitoring throws once it is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _running = false;
                    NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                    _deviceManager.Hidden -= _deviceManager_Hidden;
                    _deviceManager.Unhidden -= _deviceManager_Unhidden;
                    _deviceManager.Forgotten -= _deviceManager_Forgotten;
                    _server?.Dispose();
                    _broadcasts.Clear();
                    foreach (var de in _foundDevices)
                        de.Value.Dispose();
                    _foundDevices.Clear();
                    _devicesPonged.Clear();
                    _server = null;
                    // Set to null after clearing; FoundDevice's null-conditional check does not
                    // reach here anyway, because it acts only while running.
                    _foundDevices = null;
                    DeviceFound = null;
                    DeviceLost = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Category passed to every LogFileStd.WriteLog call in this class.
        /// </summary>
        public LogType Logging { get; } = LogType.Monitors;
        /// <summary>
        /// Printed as the prefix of the console message when a device is lost.
        /// </summary>
        public ConnectionType ConnectionType { get; } = ConnectionType.UDP;
        #endregion
    }
}
