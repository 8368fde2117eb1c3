/*
 * Keeps a set of TCP meter endpoints under watch and reports which are reachable as DeviceFound
 * and DeviceLost events. The endpoint list comes from KnownMeterManager and is rebuilt whenever
 * the manager adds, changes, hides, unhides or forgets an entry. A background loop started by
 * StartMonitoring calls Scan every ScanPeriod seconds. Scan pings each endpoint through
 * IDeviceInfoQueryService, and ProcessScanResponse parses the status JSON, matches it to a
 * fixed-site or non-fixed-site entry, and records it in _foundDevices (id to connection) and
 * _deviceMap (endpoint to id). StopMonitoring waits for the loop to exit, and Dispose detaches
 * every event subscription. When enabled, a meter's nickname is also written into one of its
 * user-string properties.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Monitors
{
    public class TcpMonitor : IMonitor, IDisposable
    {
        /// <summary>
        /// Read once in the constructor; later option changes do not reach it. It decides whether
        /// DisconnectFromIntEtIfNeeded does anything.
        /// </summary>
        private bool _slmServerCompatibility;
        private INetworkStatusInfo _networkInfo;
        protected IDeviceInfoQueryService _deviceQuery;
        /// <summary>
        /// Gates the scan loop, Scan, PingEndpoint and ProcessScanResponse; once it is false,
        /// responses still arriving are ignored.
        /// </summary>
        protected bool _running = false;
        /// <summary>
        /// Starts true, so StopMonitoring returns at once when no loop was started, for example
        /// when ScanPeriod is zero or less. Only the loop whose id is still current sets it back to
        /// true.
        /// </summary>
        private bool _scanningStopped = true;
        /// <summary>
        /// Seconds between scans, default 15. A value of zero or less means StartMonitoring starts
        /// no loop.
        /// </summary>
        private int _scanPeriod;
        /// <summary>
        /// Guards against overlapping rescans when the OS raises several address-change
        /// notifications in a row.
        /// </summary>
        private bool _changingNetwork;
        /// <summary>
        /// Generation counter for ScanLoop. Each StartMonitoring increments it, so a loop holding
        /// an older id leaves its while condition and exits.
        /// </summary>
        private int _curLoopId = 0;
        public KnownMeterManager _deviceManager;
        /// <summary>
        /// Serializes FoundFixedDevice and FoundDevice calls made from concurrent ping
        /// continuations.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// Held by PingEndpoint while it checks list membership and starts the status query.
        /// </summary>
        private readonly object _lock = new object();
        public LogType Logging => LogType.Monitors;
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;
        /// <summary>
        /// Replaced as a whole by UpdateTcpList rather than edited in place. Scan iterates over a
        /// copy of it.
        /// </summary>
        protected List<EndpointEntry> _monitoredEndPoints = new List<EndpointEntry>();
        /// <summary>
        /// Id to the connection announced in DeviceFound. Code that changes this dictionary, or
        /// takes snapshots of it, locks on _deviceMap.
        /// </summary>
        private Dictionary<int, ILDConnection> _foundDevices = new Dictionary<int, ILDConnection>();
        /// <summary>
        /// Endpoint to meter id; its object also serves as the lock for both dictionaries. An
        /// endpoint maps to at most one id, and BroadcastDeviceFound evicts the old id when a
        /// different one appears.
        /// </summary>
        protected Dictionary<EndpointEntry, int> _deviceMap = new Dictionary<EndpointEntry, int>();
        /// <summary>
        /// Entries whose nickname should be pushed the next time their fixed site answers a scan;
        /// FoundFixedDevice drains it.
        /// </summary>
        private Dictionary<int, KnownMeterEntry> _needUserFieldChecked = new Dictionary<int, KnownMeterEntry>();
        private IPersistenceManager _options;
        private bool _disposedValue;

        #region IMonitor Implementation

        public event EventHandler<ConnectionEventArgs> DeviceFound;
        public event AsyncEventHandler<ConnectionEventArgs>? DeviceLost;

        public ConnectionType ConnectionType => ConnectionType.TCPIP;

        /// <summary>
        /// Minutes after local midnight used as the daily threshold. It stays zero until the first
        /// OptionsChanged event, because only that handler sets it.
        /// </summary>
        private int _triggerTimeTotalMinutes;

        /// <summary>
        /// The manager events all route into UpdateTcpList; the variants that also ping cover cases
        /// where an endpoint may have just become reachable.
        /// </summary>
        public TcpMonitor(KnownMeterManager devMan, ILogProvider logProvider, INetworkStatusInfo networkInfo, IDeviceInfoQueryService deviceQuery)
        {
            this._deviceManager = devMan;
            this._logProvider = logProvider;
            this._log = _logProvider.GetLog(LogType.Monitors);
            this._options = devMan.PersistenceManager;
            this._options.OptionsChanged += _options_OptionsChanged;
            this._deviceManager.Added += UpdateTcpListAndPing;
            this._deviceManager.Changed += UpdateTcpListAndPing;
            this._deviceManager.NicknameChanged += _deviceManager_NicknameChanged;
            this._deviceManager.NeedUserFieldChecked += _deviceManager_FirstDetectionToday;
            this._deviceManager.Hidden += UpdateTcpList;
            this._deviceManager.Unhidden += UpdateTcpListAndPing;
            this._deviceManager.Forgotten += UpdateTcpList;
            // _monitoredEndPoints is still empty here, so the set difference is empty and no
            // DeviceLost is raised.
            UpdateTcpList();
            this._slmServerCompatibility = _options.Get<bool>("Options", "SLM Server Compatibility", false);
            this._networkInfo = networkInfo;
            this._deviceQuery = deviceQuery;
            this._scanPeriod = _options.Get<int>("Options", "ScanPeriod", 15);
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// Only the trigger time is reloaded; ScanPeriod and the compatibility flag keep their
        /// constructor values.
        /// </summary>
        private void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            _triggerTimeTotalMinutes = _options.Get<int>("Options", "SyncTimeTotalMinutes", 0);
        }

        /// <summary>
        /// Takes a snapshot under the lock so the handler calls run without holding it. The
        /// handlers then run concurrently, one per found device, and the returned task completes
        /// when all have finished.
        /// </summary>
        public virtual async Task ScheduleTrigger(Func<ILDConnection, Task> handler)
        {
            List<ILDConnection> connections;
            lock (_deviceMap)
                connections = _foundDevices.Values.ToList();
            await Task.WhenAll(connections
                .Select(connection => ScheduleHandler(connection, handler)));
        }


        /// <summary>
        /// A failure in the nickname check is logged and swallowed so that the caller's handler
        /// still runs for this connection.
        /// </summary>
        private async Task ScheduleHandler(ILDConnection connection, Func<ILDConnection, Task> handler)
        {
            try
            {
                await VerifyUserField(connection.Id);
            }
            catch (Exception exc)
            {
                _log.Write(LogLevel.Error, "EXCEPTION in TCPMonitor.cs; ScheduleHandler();  Exc: " + exc.ToFullExceptionString());
            }
            await handler(connection);
        }

        /// <summary>
        /// Queues the entry when it was last seen before today's trigger time. Example: with
        /// SyncTimeTotalMinutes at 120, the threshold is 02:00 today local time, expressed in
        /// seconds since SlmConstants.Epoch; a LastSeen of 01:30 today, or any time yesterday, is
        /// below it, so the entry is queued.
        /// </summary>
        private void _deviceManager_FirstDetectionToday(object sender, KnownMeterEntry e)
        {
            double epochTime = e.LastSeen;

            DateTime today = DateTime.Now.Date;
            // number of seconds since midnight + triggering time (in seconds)
            // Epoch time = System time in seconds - 01/01/1970

            if (epochTime < (today.AddMinutes(this._triggerTimeTotalMinutes) - SlmConstants.Epoch).TotalSeconds)
            {
                // The indexer overwrites an earlier queued entry for the same id instead of
                // throwing.
                _needUserFieldChecked[e.Id] = e;
            }
        }

        /// <summary>
        /// Fire-and-forget; the result and any failure of the nickname push are not observed here.
        /// </summary>
        private void _deviceManager_NicknameChanged(object sender, KnownMeterEntry e)
        {
            VerifyUserField(e).SafeFireAndForget();
        }

        /// <summary>
        /// This function checks the instrument nickname each time a monitor is initialized.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<bool> VerifyUserField(int id)
        {
            // A null entry returned here is handled by the overload below, which returns false.
            var entry = _deviceManager.GetEntry(id);
            return await VerifyUserField(entry);
        }

        /// <summary>
        /// Returns true only when a write was made and acknowledged. Each condition that fails
        /// returns false with no device traffic: not a fixed site, not a full SLM or legacy LxT
        /// type, empty nickname, PushNicknameToUserField off, or the device not currently in
        /// _foundDevices.
        /// </summary>
        private async Task<bool> VerifyUserField(KnownMeterEntry entry)
        {
            bool result = false;
            if (entry != null && entry.FixedSite)
            {
                if (entry.Type.IsFullSlm() || entry.Type.IsLegacyLxT())
                {
                    if (!string.IsNullOrEmpty(entry.Nickname))
                    {
                        if (_options.Get<bool>("Options", "PushNicknameToUserField", false))
                        {
                            if (_foundDevices.TryGetValue(entry.Id, out var connection))
                            {
                                // Zero-based property index with a default of 2. The log messages
                                // add one, so index 2 is reported as User String 3.
                                int index = _options.Get<int>("Options", "NicknameUserField", 2);
                                using (var getPropResponse = await connection.GetJsonAsync($"sdk?func=getproperty&tag=US00&type=string&index={index}"))
                                {
                                    var current = (string)getPropResponse.Json["value"];
                                    // Writes only when the read succeeded and the stored text
                                    // differs, so an unchanged nickname causes no write and no
                                    // settings latch.
                                    if (getPropResponse.Success && current != entry.Nickname)
                                    {
                                        try
                                        {
                                            using (var setPropResponse = await connection.GetJsonAsync($"sdk?func=setproperty&tag=US00&type=string&index={index}", Encoding.UTF8.GetBytes(entry.Nickname)))
                                            {
                                                string output;
                                                LogLevel level;
                                                if (setPropResponse?.Success ?? false)
                                                {
                                                    result = true;
                                                    await connection.GetJsonAsync("/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true"); //So site manager will sync on next connection
                                                    output = $"Changed User String {index + 1} from {current} to {entry.Nickname}";
                                                    level = LogLevel.DebugHigh;
                                                }
                                                else
                                                {
                                                    output = $"Failed to change User String {index + 1} from {current} to {entry.Nickname}";
                                                    level = LogLevel.Warning;
                                                }
                                                _log.Write(level, () => output ?? "");
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            string exceptionString = exc.ToFullExceptionString();
                                            string error = "Error trying to find a device! Exception: " + exceptionString;
                                            _log.Write(LogLevel.Error, "EXCEPTION in TCPMonitor.cs; VerifyUserField();  Exc: " + error);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The ping uses the entry's own ActiveSecure flag and falls back to the global
        /// UseSecureComm option when it is null. The ping result is discarded; PingEndpoint itself
        /// drops the request if the monitor is not running or the endpoint is not in the refreshed
        /// list.
        /// </summary>
        private void UpdateTcpListAndPing(object sender, KnownMeterEntry e)
        {
            UpdateTcpList();
            bool globalSecure = _options.Get<bool>("Security", "UseSecureComm", false);
            var endPoint = new EndpointEntry(e.ActiveHost, e.ActivePort, e.ActiveSecure.GetValueOrDefault(globalSecure));
            _ = PingEndpoint(endPoint);
        }

        private void UpdateTcpList(object sender, KnownMeterEntry e)
        {
            UpdateTcpList();
            // Any endpoint still mapped to the id is reported lost after the list refresh. This
            // covers a hidden or forgotten meter whose endpoint is still in the monitored list,
            // which the refresh would not catch.
            lock (_deviceMap)
            {
                foreach (var ep in _deviceMap.Where(kv => kv.Value == e.Id).Select(kv => kv.Key).ToList())
                {
                    LostDevice(ep);
                }
                // Removes the id even when no endpoint mapped to it, so a connection left without
                // a map entry cannot linger.
                _foundDevices.Remove(e.Id);
            }
        }

        /// <summary>
        /// Reports every endpoint present in the old list but absent from the new one as lost.
        /// Except uses EndpointEntry equality and is evaluated lazily, which is why the loop has to
        /// run before the list is reassigned below.
        /// </summary>
        protected virtual void UpdateTcpList()
        {
            List<EndpointEntry> tcpEndPoints = _deviceManager.GetMonitoredEndpoints();

            var removed = _monitoredEndPoints.Except(tcpEndPoints);
            foreach (var ep in removed)
            {
                LostDevice(ep);
            }
            _monitoredEndPoints = tcpEndPoints;
        }

        /// <summary>
        /// Rescans the known endpoints after the network address changes
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (!_changingNetwork)
            {
                // The flag is set before the task is queued, so notifications arriving during the
                // 3 second delay or the scan are ignored. It is reset only after the scan task
                // finishes.
                _changingNetwork = true;
                _ = Task.Run(async () =>
                  {
                      // delay scanning for a few seconds to let the network interface settle.
                      await Task.Delay(TimeSpan.FromSeconds(3));
                      await Scan(); // 5.6
                      _changingNetwork = false;
                  });
            }
        }

        /// <summary>
        /// Handles a responder that is not a fixed site. When no unresolved entry exists for the
        /// host and port, it builds a placeholder with Id -1. If the type and serial already belong
        /// to a non-fixed entry, that entry absorbs the placeholder, and its route is updated only
        /// when the endpoint's secure flag equals the global UseSecureComm option; otherwise id
        /// stays 0. With no match, the placeholder either becomes a new resolved entry or the
        /// existing unresolved entry is resolved.
        /// </summary>
        private void FoundDevice(EndpointEntry endpoint, MeterType type, string serialNumber, JObject status, KnownMeterEntry unresolved, bool sslCapable = false, Security security = Security.Off)
        {
            string logInfo;
            try
            {
                lock (_deviceManager)
                {
                    unresolved ??= new KnownMeterEntry()
                    {
                        ActiveHost = endpoint.Host,
                        ActivePort = endpoint.Port,
                        ActiveSecure = endpoint.Secure,
                        Id = -1
                    };
                    var match = _deviceManager.GetNonFixedSite(type, serialNumber);
                    int id = 0;
                    if (match != null)
                    {
                        match.Type = type;
                        _deviceManager.ResolveDuplicate(match, unresolved);
                        if(_options.Get<bool>("Security", "UseSecureComm", false) == endpoint.Secure)
                        {
                            id = _deviceManager.UpdateEntryStaticRoute(match, unresolved);
                        }
                    }
                    else
                    {
                        // A negative Id can only be the placeholder built above, so a new entry is
                        // added. A real unresolved entry is resolved in place.
                        id = 0 > unresolved.Id ? _deviceManager.AddResolved(type, serialNumber, endpoint.Host, endpoint.Port, endpoint.Secure) : _deviceManager.Resolve(unresolved.Id, type, serialNumber);
                    }
                    // Skips the announcement when the id is already found or the matched entry is
                    // hidden, so repeated scans do not raise DeviceFound again.
                    if (!_foundDevices.ContainsKey(id) && match?.Hidden != true)
                    {
                        BroadcastDeviceFound(endpoint, type, serialNumber, status, sslCapable, security, match, id);
                    }
                    else
                    {
                        logInfo = $"Responding device has already been found {endpoint}.";
                        LogFileStd.WriteLog(logInfo, this.Logging, LogLevel.DebugHigh);
                    }
                }
            }
            catch (Exception exc)
            {
                string exceptionString = exc.ToFullExceptionString();
                logInfo = $"Error trying to find a device! Exception: " + exceptionString;
                _log.Write(LogLevel.Error, "EXCEPTION " + logInfo);
            }
        }

        /// <summary>
        /// Builds connection parameters and raises DeviceFound before adding the device to the
        /// dictionaries, so handlers run before _foundDevices holds the new id. Dictionary.Add
        /// throws for a key already present, and the catch below logs that.
        /// </summary>
        private void BroadcastDeviceFound(EndpointEntry endpoint, MeterType type, string serialNumber, JObject status, bool sslCapable, Security security, KnownMeterEntry? match, int id)
        {
            string logInfo;
            try
            {
                bool globalSecure = _options.Get<bool>("Security", "UseSecureComm", false);
                // Secure when the matched entry, or failing that the global option, says so, or
                // when the device is SSL-capable and answered on the default secure port. Example:
                // no match, global off, sslCapable true, port equal to DefaultSecurePort gives
                // true.
                bool actualSecure = (match?.ActiveSecure ?? globalSecure) || (sslCapable && endpoint.Port == SlmConstants.DefaultSecurePort);
                // Security maps to the flags as follows: Off sets neither; SslRequired sets only
                // isSslRequired; AuthRequired and TwoFactor set both isSslRequired and
                // isAuthRequired.
                ConnectionParams conParams = new ConnectionParams
                {
                    connectionType = ConnectionType.TCPIP,
                    deviceType = TaldeFen.GetDeviceTypeFromMeterType(type),
                    meterType = type,
                    serialNumber = serialNumber,
                    firmwareVersion = (string)status["Status"]["fw_ver"],
                    hldVersion = (string)(status["Status"]["sHldVersion"] ?? status["Status"]["hldVer"]),
                    host = endpoint.Host,
                    port = endpoint.Port,
                    useSecure = actualSecure,
                    useDefaultPort = actualSecure ?
                        SlmConstants.DefaultSecurePort == endpoint.Port :
                        SlmConstants.DefaultNonSecurePort == endpoint.Port,
                    isSslCapable = sslCapable,
                    isSslRequired = Security.Off != security,
                    isAuthRequired = Security.AuthRequired == security || Security.TwoFactor == security,
                    id = id
                };

                // if endpoint is mapped to a different device, delete that map entry first and announce the 
                // old device as lost.
                if (_deviceMap.TryGetValue(endpoint, out int mapId) && id != mapId)
                {
                    logInfo = $"An entry for {endpoint} claiming to be {id} already exists, replacing with the new entry for {id}.";
                    _log.Write(LogLevel.Error, logInfo ?? "");
                    LostDevice(endpoint);
                }

                Connection device = new Connection(conParams)
                {
                    IsConnected = true,
                    CachedStatusJsonObject = status,
                };
                logInfo = $"Detected {device.ModelKey} at {endpoint}";
                Console.WriteLine(logInfo);
                DeviceFound?.Invoke(this, new ConnectionEventArgs(device, ConnectionState.Found, ConnectionEvent.Generic));
                lock (_deviceMap)
                {
                    _foundDevices.Add(id, device);
                    _deviceMap.Add(endpoint, id);
                }
            }
            catch (Exception exc)
            {
                string exceptionString = exc.ToFullExceptionString();
                logInfo = "Error finding a device after matching it! Exception: " + exceptionString;
                _log.Write(LogLevel.Error, "EXCEPTION in TCPMonitor.cs; BroadcastDeviceFound();  Exc: " + logInfo);
            }
        }

        /// <summary>
        /// Does nothing unless the endpoint is mapped and its id has a connection, so repeated
        /// calls for the same endpoint raise DeviceLost at most once. DeviceLost handlers run while
        /// the _deviceMap lock is held.
        /// </summary>
        protected void LostDevice(EndpointEntry endpoint)
        {
            lock (_deviceMap)
            {
                if (_deviceMap.TryGetValue(endpoint, out int id))
                {
                    if (_foundDevices.TryGetValue(id, out var device))
                    {
                        _foundDevices.Remove(id);
                        _deviceMap.Remove(endpoint);
                        Console.WriteLine($"{ConnectionType} Lost {device.ModelKey} at {endpoint}");
                        DeviceLost?.Invoke(this, new ConnectionEventArgs(device, ConnectionState.Lost, ConnectionEvent.Generic));
                    }
                }
            }
        }

        /// <summary>
        /// Start monitoring the network via TCP
        /// </summary>
        public Task<bool> StartMonitoring()
        {
            if (_disposedValue)
            {
                throw new ObjectDisposedException("This UDP monitor has already been disposed.");
            }
            _running = true;
            if (0 < _scanPeriod)
            {
                _scanningStopped = false;
                _ = Task.Run(async () => await ScanLoop(++_curLoopId)); //Add one to curLoopId... new id
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Stop monitoring the network via TCP
        /// </summary>
        public async Task StopMonitoring()
        {
            Console.WriteLine("Stopping monitoring of TCP connections.");
            _running = false;
            await ConditionalTask.WaitUntil(() => _scanningStopped);
        }

        /// <summary>
        /// Runs until _running turns false or a newer loop takes over. While the network is down it
        /// polls availability once a second instead of scanning.
        /// </summary>
        private async Task ScanLoop(int loopId)
        {
            try
            {
                while (_running && loopId == _curLoopId)
                {
                    if (_networkInfo.IsNetworkAvailable)
                    {
                        try
                        {
                            await Scan(); //5.6
                        }
                        catch (Exception exc)
                        {
                            string exceptionString = exc.ToFullExceptionString();
                            _log.Write(LogLevel.Error, "EXCEPTION in TCPMonitor.cs; ScanLoop();  Exc: " + exceptionString);
                        }
                        if (_running)
                        {
                            // "naptime" with increments of .5 seconds to allow quicker shutdown when necessary
                            for (int i = 0; i < _scanPeriod * 2 && loopId == _curLoopId && _running; i++)
                            {
                                await Task.Delay(500);
                            }
                        }
                    }
                    else if (_running)
                    {
                        await Task.Delay(1000);
                    }
                }
                // A superseded loop must not set the flag, because a newer loop is still running.
                if (loopId == _curLoopId)
                {
                    _scanningStopped = true;
                }
            }
            catch (Exception exc)
            {
                string exceptionString = exc.ToFullExceptionString();
                string error = "TCP Scan Loop died! " + exceptionString;
                _log.Write(LogLevel.Error, "EXCEPTION in TCPMonitor.cs; ScanLoop(); " + error);
            }
        }

        /// <summary>
        /// Starts a scan without awaiting it, so completion and failures are not observed by the
        /// caller.
        /// </summary>
        public void Refresh()
        {
            Scan();
        }

        //Generate an device information request

        public Task Scan() //5.6
        {
            Task t = null;

            Console.WriteLine("Testing known TCP connections");
            var myList = _monitoredEndPoints.ToList();
            List<Task> tasks = new List<Task>();
            foreach (EndpointEntry endPoint in myList)
            {
                if (_running && _networkInfo.IsNetworkAvailable)
                {
                    try
                    {
                        // The returned task is discarded here; completion is tracked through the
                        // task PingEndpoint adds to the list.
                        _ = PingEndpoint(endPoint, tasks);
                    }
                    catch (Exception exc)
                    {
                        string exceptionString = exc.ToFullExceptionString();
                        _log.Write(LogLevel.Error, $"EXCEPTION in TCPMonitor.cs; Scan(); Error pinging endpoint: {endPoint}, {exceptionString}");
                    }
                }
                else
                {
                    string log;
                    log = $"The monitor is no longer scanning or has lost network access for endpoint: {endPoint}";
                    LogFileStd.WriteLog(log, Logging, LogLevel.DebugHigh);
                    break;
                }
            }
            try
            {
                t = Task.WhenAll(tasks);
            }
            catch (Exception exc)
            {
                string exceptionString = exc.ToFullExceptionString();
                _log.Write(LogLevel.Error, "EXCEPTION in TCPMonitor.cs; Scan(); " + exceptionString);
            }
            return t;

        }

        /// <param name="tasks">Optionally accept a list of tasks to append to</param>
        /// <returns>A task with a boolean return type that provides the result for a single endpoint ping. This is only exposed so it can be unit tested </returns>
        public virtual Task<bool> PingEndpoint(EndpointEntry endPoint, List<Task>? tasks = null)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            try
            {
                if (_running)
                {
                    lock (_lock)
                    {
                        // Checked under _lock because UpdateTcpList can replace the list between
                        // Scan taking its copy and this ping.
                        if (_monitoredEndPoints.Contains(endPoint))
                        {
                            // The status task has already completed when the continuation runs,
                            // and ProcessScanResponse returns a completed task, so the async
                            // continuation finishes synchronously. The task added to the list
                            // therefore ends only after the response has been processed.
                            var t = _deviceQuery.GetMeterStatus($"{endPoint.Host}:{endPoint.Port}", endPoint.Secure).ContinueWith(async statusTask =>
                             {
                                 try
                                 {
                                     var response = await statusTask;
                                     tcs.SetResult(await ProcessScanResponse(
                                         response,
                                         endPoint
                                     ));
                                 }
                                 catch (Exception exc)
                                 {
                                     string exceptionString = exc.ToFullExceptionString();
                                     _log.Write(LogLevel.Error, $"EXCEPTION in TCPMonitor.cs; PingEndpoint(); Error processing response for endpoint: {endPoint}, Exception {exceptionString}");
                                     tcs.SetResult(false);
                                 }
                             });
                            tasks?.Add(t);
                        }
                        else
                        {
                            var log = $"{endPoint} is marked as \"excluded\" or \"Don't ping\".";
                            LogFileStd.WriteLog(log ?? "", Logging, LogLevel.DebugHigh);
                            tcs.SetResult(false);
                        }
                    }
                }
                else
                {
                    string log = "The monitor is no longer running, all responses are being ignored";
                    LogFileStd.WriteLog(log, Logging, LogLevel.DebugHigh);
                    tcs.SetResult(false);
                }
            }
            catch (Exception exc)
            {
                string exceptionString = exc.ToFullExceptionString();
                _log.Write(LogLevel.Error, $"EXCEPTION in TCPMonitor.cs; PingEndpoint(); Error pinging endpoint: {endPoint}, EXCEPTION: {exceptionString}");
                // Reached when starting the status query throws. TrySetResult does not throw if
                // the result was already set.
                LostDevice(endPoint); //Device was found.. but disappered before we could request info
                tcs.TrySetResult(false);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Rebuilds the endpoint from the stored connection. An id that is not in _foundDevices
        /// yields false without any network traffic.
        /// </summary>
        public async Task<bool> PingDevice(int id)
        {
            bool result = false;
            if (_foundDevices.TryGetValue(id, out var connection))
            {
                var endpoint = new EndpointEntry(connection);
                result = await PingEndpoint(endpoint);
            }
            return result;
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. A response that is not
        /// found for any reason ends in LostDevice, so a silent or unrecognized meter drops out on
        /// the first such scan.
        /// </summary>
        protected Task<bool> ProcessScanResponse(JObject response, EndpointEntry endPoint)
        {
            bool found = false;
            try
            {
                if (_running)
                {
                    if (response.TryGetValue("Status", out var status))
                    {
                        // Several key spellings are accepted because different device families
                        // name the same fields differently. A missing key casts to null and falls
                        // through to the next name, ending at an empty string.
                        var model = (string)status["sModel"] ?? (string)status["model"] ?? String.Empty;
                        var fullModel = (string)status["Device"] ?? String.Empty;
                        var sn = (string)status["sSerialNumber"] ?? (string)status["serial"] ?? (string)status["Serial Number"] ?? String.Empty;
                        var fw = (string)status["fw_ver"] ?? (string)status["fwVer"] ?? (string)status["Firmware Revision"] ?? String.Empty;
                        // The short model is preferred over the full device name. When both are
                        // empty the type is Unknown, but the response is still matched by host and
                        // port or by serial.
                        var type = (!String.IsNullOrEmpty(model)) ? model.GetMeterTypeFromModel() :
                            (!String.IsNullOrEmpty(fullModel)) ? fullModel.GetMeterTypeFromFullModel() :
                            MeterType.Unknown;


                        bool sslCapable = false;
                        var security = Security.Off;

                        if (type == MeterType.Blastware)
                        {
                            sslCapable = fw.VersionGreaterOrEqualTo(4, 1, 0, 0);
                            // If the indicators field is missing, this cast throws, and the catch
                            // below reports the endpoint as lost.
                            var inds = (Indicator)(uint)status["indicators"]; //must be cast to uint before casting to Indicator
                            if (inds.HasFlag(Indicator.SslRequired)) //bit 29
                            { // The device (based on INT_IP2) is using secure communications
                                security = Security.SslRequired;
                            }
                            if (inds.HasFlag(Indicator.AuthRequired)) //bit 30
                            { // The device (based on INT_IP2) is asking for authentication AND using secure comms
                                // AuthRequired overrides SslRequired. Example: AuthRequired set
                                // with GuestNoPassword clear gives TwoFactor, and with
                                // GuestNoPassword set gives AuthRequired.
                                security = inds.HasFlag(Indicator.GuestNoPassword) /*bit 31*/ ? Security.AuthRequired : Security.TwoFactor;
                            }
                        }
                        else
                        {
                            sslCapable = false;
                            security = Security.Off;
                        }
                        var suppliedSecurePort = Security.Off != security ?
                            SlmConstants.DefaultSecurePort :
                            SlmConstants.DefaultNonSecurePort;
                        // Fixed-site matching by host and port runs first. A match there, even for
                        // a hidden entry, counts as found and skips the non-fixed-site path.
                        if (_deviceManager.ShouldReportFixedSite(endPoint.Host, endPoint.Port))
                        {
                            lock (_mutex)
                            {
                                found = FoundFixedDevice(endPoint, type, sn, response, sslCapable, security);
                            }
                        }
                        if (!found)
                        {
                            var unresolved = _deviceManager.GetUnresolvedNonFixedSite(endPoint.Host, endPoint.Port);
                            // The non-fixed-site path resolves by type and serial. If the manager
                            // declines to report it, found stays false and the endpoint is
                            // reported lost below.
                            if (_deviceManager.ShouldReportNonFixedSite(type, sn, unresolved))
                            {
                                lock (_mutex)
                                {
                                    FoundDevice(endPoint, type, sn, response, unresolved, sslCapable, security);
                                }
                                found = true;
                            }
                            else
                            {
                                var log = $"{endPoint} is marked as excluded";
                                LogFileStd.WriteLog(log, Logging, LogLevel.DebugHigh);
                            }

                        }
                        
                        // Runs for every response that carries a Status object, whether or not the
                        // meter was reported.
                        DisconnectFromIntEtIfNeeded(endPoint, status);
                    }
                    else if (response.TryGetValue("Result", out JToken result) && result.ToString() == "Busy") //It's busy but still here
                    {
                        // A busy meter keeps its found state and is not reported lost, but no
                        // events are raised and the cached status is not refreshed.
                        found = true;
                    }
                    else
                    {
                        var log = response.ToString(Formatting.None);
                        LogFileStd.WriteLog(log, Logging, LogLevel.DebugHigh);
                    }
                }
            }
            catch (Exception exc)
            {
                string exceptionString = exc.ToFullExceptionString();
                string log;
                log = $"Exception processing response from {endPoint}: Response: {response}, Exception: {exceptionString}";
                _log.Write(LogLevel.Error, log ?? "");
                // If the endpoint was mapped, the second LostDevice call below finds nothing left
                // and does nothing.
                LostDevice(endPoint); //Device was found.. but disappered before we could request info
                found = false;
            }
            if (!found)
            {
                LostDevice(endPoint);
            }
            return Task.FromResult(found);
        }

        /// <summary>
        /// Returns true whenever a fixed-site entry exists for the host and port. An entry that is
        /// resolved for the first time, or whose type or serial the manager reports as updated, is
        /// queued so that its nickname push runs once in this call.
        /// </summary>
        private bool FoundFixedDevice(EndpointEntry endPoint, MeterType type, string serialNumber, JObject response, bool isSslCapable, Security security)
        {
            bool found = false;
            KnownMeterEntry match = _deviceManager.GetFixedSite(endPoint.Host, endPoint.Port);
            if (match != null)
            {
                if (match.IsUnresolved())
                {
                    _deviceManager.Resolve(match.Id, type, serialNumber);
                    _needUserFieldChecked.Add(match.Id, match);
                }
                else if (_deviceManager.UpdateFixedSite(match.Id, type, serialNumber))
                {
                    _needUserFieldChecked.Add(match.Id, match);
                }
                // An entry that is already found gets a refreshed cached status instead of a
                // second DeviceFound.
                if (!_foundDevices.ContainsKey(match.Id) && match?.Hidden != true) //To not double announce that we found an already known device on a scan... this can be a frequent event
                {
                    BroadcastDeviceFound(endPoint, type, serialNumber, response, isSslCapable, security, match, match.Id);
                }
                else
                {
                    if (_foundDevices.TryGetValue(match.Id, out var connection))
                    {
                        connection.CachedStatusJsonObject = response;
                    }
                    LogFileStd.WriteLog($"Responding device has already been found {endPoint}.", Logging, LogLevel.DebugHigh);
                }

                // Removed before the push starts so that later scans do not repeat it. The push
                // runs in the background and needs the device in _foundDevices, which the
                // broadcast above has just done for a new device.
                if (_needUserFieldChecked.TryGetValue(match.Id, out var entry))
                {
                    _needUserFieldChecked.Remove(entry.Id);
                    VerifyUserField(entry).SafeFireAndForget();
                }
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Acts only in SLM server compatibility mode. It disconnects when INT_ET equals 1 or when
        /// sHldVersion is below 3.03. A missing sHldVersion counts as 0.0, which is below 3.03, so
        /// it disconnects. A value of 3.1 disconnects only if INT_ET is 1.
        /// </summary>
        private void DisconnectFromIntEtIfNeeded(EndpointEntry endPoint, JToken status)
        {
            if (_slmServerCompatibility)
            {
                var intET = (int?)status["INT_ET"] == 1;
                var firmware = (float?)(status["sHldVersion"] ?? 0.0f) < 3.03f;
                if (firmware || intET)
                {
                    _deviceQuery.Disconnect($"{endPoint.Host}:{endPoint.Port}", endPoint.Secure);
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Stops the monitor and detaches every subscription made in the constructor, so the
        /// manager and NetworkChange no longer call into this instance. It does not wait for a
        /// running scan loop; that loop exits at its next _running check. After this,
        /// StartMonitoring throws ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    _running = false;
                    NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                    _options.OptionsChanged -= _options_OptionsChanged;
                    _deviceManager.Added -= UpdateTcpListAndPing;
                    _deviceManager.Changed -= UpdateTcpListAndPing;
                    _deviceManager.NicknameChanged -= _deviceManager_NicknameChanged;
                    _deviceManager.NeedUserFieldChecked -= _deviceManager_FirstDetectionToday;
                    _deviceManager.Hidden -= UpdateTcpList;
                    _deviceManager.Unhidden -= UpdateTcpListAndPing;
                    _deviceManager.Forgotten -= UpdateTcpList;
                    _monitoredEndPoints?.Clear();
                    _monitoredEndPoints = null;
                }
                _disposedValue = true;
            }
        }

        /// <summary>
        /// There is no finalizer, so cleanup happens only through this call.
        /// </summary>
        public void Dispose()
        {
            // Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
        #endregion
    }
}
