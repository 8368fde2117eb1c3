/*
 * Merges TCP, UDP and Bluetooth LE discovery into one ConnectionAggregator and passes meter-list
 * edits through to a KnownMeterManager. The constructor only stores the injected monitors and
 * builds the aggregator. Initialize must then be called to subscribe to all three monitors and
 * start them after a one-second delay. Found and lost devices from every monitor funnel into the
 * aggregator. Its changes, along with the manager's Resolved and Discovered events, are re-raised
 * with this service as sender. A mobile TCP monitor subclass that reacts to the current Wi-Fi
 * network is also defined here.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Utilities;
using DrariTec.BLE;
using DrariTec.Utilities;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace DrariTec.Connection
{
    public class DrariTecConnectionService : IConnectionService, IDisposable
    {
        /// <summary>
        /// Until Initialize's background start has set _initialized, this setter only records the
        /// flag. Afterwards, true stops all three monitors and false starts them again.
        /// </summary>
        public bool Pause
        {
            get => _pause;
            set
            {
                _pause = value;
                if (_initialized)
                {
                    if (_pause)
                    {
                        BleMonitor?.StopMonitoring();
                        _udpMonitor?.StopMonitoring();
                        _tcpMonitor?.StopMonitoring();
                    }
                    else
                    {
                        BleMonitor?.StartMonitoring();
                        _udpMonitor?.StartMonitoring();
                        _tcpMonitor?.StartMonitoring();
                    }
                }
            }
        }

        private bool _initialized = false;
        private bool _pause;
        private TcpMonitor _tcpMonitor;
        private UdpMonitor _udpMonitor;
        private KnownMeterManager _deviceManager;
        private ConnectionAggregator _connections;
        public MobileBLEMonitor BleMonitor { get; private set; }
        public event EventHandler? Disconnected;
        private EventHandler<ConnectionAggregationEventArgs>? _connectionChange;
        /// <summary>
        /// Adding a handler also passes that one handler straight to the aggregator's
        /// RefreshAllConnections. Removing a handler only detaches it.
        /// </summary>
        public event EventHandler<ConnectionAggregationEventArgs>? ConnectionChange
        {
            add
            {
                _connectionChange += value;
                _connections.RefreshAllConnections(value);
            }
            remove
            {
                _connectionChange -= value;
            }
        }
        public event EventHandler<KnownMeterEntry>? Resolved;
        public event EventHandler<KnownMeterEntry>? Discovered;
        public event EventHandler<DuplicateResolutionEventArgs>? DuplicateFound;
        /// <summary>
        /// Returns 0 without asking the manager when host is the loopback address or the localhost
        /// name. Otherwise the id comes from MonitorItem.
        /// </summary>
        public Task<int> AddToMonitoring(string host, ushort port = 80, bool? secure = false, int parentId = 0, bool fixedSite = false, string nickname = "")
        {
            int id = 0;
            if (host != SlmConstants.IPv4Localhost && host != SlmConstants.LocalhostName) // don't add ourselves to the list
            {
                id = _deviceManager.MonitorItem(host, port, secure, parentId, fixedSite, nickname);
            }
            return Task.FromResult(id);
        }
        /// <summary>
        /// Shared by all three monitors, so every transport feeds the same aggregator.
        /// </summary>
        private void Monitor_DeviceFound(object? sender, ConnectionEventArgs e)
        {
            _connections.FoundConnection(e.Connection);
            Console.WriteLine("Found Connection " + e.Connection.SerialNumber);
        }
        private Task Monitor_DeviceLost(object? sender, ConnectionEventArgs e)
        {
            _connections.LostConnection(e.Connection);
            Console.WriteLine("Lost Connection " + e.Connection.SerialNumber);
            return Task.CompletedTask;
        }


        /// <summary>
        /// Expects the constructor to have stored non-null monitors, since every subscription here
        /// dereferences them directly.
        /// </summary>
        public void Initialize()
        {
            // Wire up the stuff
            _connections.ConnectionChange += _connections_ConnectionChange;
            _deviceManager.Resolved += _deviceManager_Resolved;
            _deviceManager.Discovered += _deviceManager_Discovered;

            _tcpMonitor.DeviceFound += Monitor_DeviceFound;
            _udpMonitor.DeviceFound += Monitor_DeviceFound;
            BleMonitor.DeviceFound += Monitor_DeviceFound;

            BleMonitor.DeviceLost += Monitor_DeviceLost;
            _udpMonitor.DeviceLost += Monitor_DeviceLost;
            _tcpMonitor.DeviceLost += Monitor_DeviceLost;

            // Runs off the caller's thread. After one second each monitor is started without being
            // awaited, so _initialized becomes true before those starts have finished.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1000);

                _tcpMonitor.StartMonitoring().SafeFireAndForget();
                _udpMonitor.StartMonitoring().SafeFireAndForget();
                BleMonitor.StartMonitoring().SafeFireAndForget();

                // This has to happen last
                _initialized = true;
            }
            );
        }

        private void _deviceManager_Discovered(object? sender, KnownMeterEntry e)
        {
            Discovered?.Invoke(this, e);
        }
        private void _deviceManager_Resolved(object? sender, KnownMeterEntry e)
        {
            Resolved?.Invoke(this, e);
        }
        private void _connections_ConnectionChange(object? sender, ConnectionAggregationEventArgs e)
        {
            _connectionChange?.Invoke(this, e);
        }

        public BatchObservableCollection<ILDConnection> Connections { get; set; } = new BatchObservableCollection<ILDConnection>();




        public object SyncLock { get; private set; } = new object();

        public bool Listening { get; set; } = true;

        public DrariTecConnectionService(KnownMeterManager deviceManager,
            UdpMonitor udpMonitor, TcpMonitor tcpMonitor, MobileBLEMonitor bleMonitor, ILogProvider logProvider)
        {
            // Runs before the monitor fields are assigned. Because _initialized is still false,
            // the setter only stores the flag and touches no monitor.
            Pause = false;
            _deviceManager = deviceManager;
            _udpMonitor = udpMonitor;
            _tcpMonitor = tcpMonitor;
            BleMonitor = bleMonitor;

            _connections = new ConnectionAggregator(logProvider);
        }


        /// <summary>
        /// Returns a completed task at once. The BLE rescan is requested on the caller's thread,
        /// while the UDP reset, the UDP restart and the TCP scan run in the background in that
        /// order.
        /// </summary>
        public Task RefreshConnections()
        {
            BleMonitor?.RefreshScanning();

            _ = Task.Run(() =>
            {
                _udpMonitor.RefreshDevicesPonged(); // mark them all as unseen
                _udpMonitor.StartMonitoring().SafeFireAndForget();
                _tcpMonitor.Scan();
            }
            );
            return Task.CompletedTask;
        }

        public Task<JObject?> GetExtendedData(MeterType type, string serialNumber)
        {
            return null;
        }

        // Files
        public Task RefreshFileList(string key)
        {
            return Task.CompletedTask;
        }

        public Task Include(ILDConnection conn)
        {
            // The stored ModelKey wins. Only when it is null or empty is a key built from the
            // meter type and serial number.
            string key = string.IsNullOrEmpty(conn.ModelKey)? MeterKeyProvider.GetMeterKey(conn.MeterType, conn.SerialNumber) : conn.ModelKey;
            return Include(key);
        }
        public Task Include(string key) => Task.CompletedTask;
        public Task Exclude(ILDConnection conn)
        {
            string key = string.IsNullOrEmpty(conn.ModelKey) ? MeterKeyProvider.GetMeterKey(conn.MeterType, conn.SerialNumber) : conn.ModelKey;
            return Exclude(key);
        }
        public Task Exclude(string key) => Task.CompletedTask;
        public Task QueryUdp()
        {
            _udpMonitor?.Ping();
            return Task.CompletedTask;
        }
        public IEnumerable<ILDConnection> GetActiveConnections()
        {
            return new ILDConnection[0];
        }

        public Task Include(int id) 
        {
            _deviceManager.Include(id);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Each id is passed to the manager in enumeration order, and an empty sequence does
        /// nothing. The Exclude overload below follows the same pattern.
        /// </summary>
        public Task Include(IEnumerable<int> ids) 
        { 
            foreach (int id in ids)
            {
                _deviceManager.Include(id);
            }
            return Task.CompletedTask;
        }
        public Task Exclude(int id)
        {
            _deviceManager.Exclude(id);
            return Task.CompletedTask;
        }
        public Task Exclude(IEnumerable<int> ids)
        {
            foreach (int id in ids)
            {
                _deviceManager.Exclude(id);
            }
            return Task.CompletedTask;
        }

        public Task ChangeTcpSettings(int id, string host, ushort port, bool? secure, bool fixedSite)
        {
            _deviceManager.UpdateTcpItem(id, host, port, secure, fixedSite);
            return Task.CompletedTask;
        }

        public Task MoveItem(int id, int projectId, int targetId)
        {
            _deviceManager.MoveItem(id, targetId, projectId);
            return Task.CompletedTask;
        }

        public Task UpdateItemsList(int oldIndex, int newIndex)
        {
            _deviceManager.UpdateItemsList(oldIndex, newIndex);
            return Task.CompletedTask;
        }
        public Task Forget(int id)
        {
            _deviceManager.ForgetItem(id);
            return Task.CompletedTask;
        }
        public Task Hide(int id)
        {
            _deviceManager.HideItem(id);
            return Task.CompletedTask;
        }
        public Task Unhide(int id)
        {
            _deviceManager.UnhideItem(id);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Any exception from the delay or the manager is logged at debug level to the log file and
        /// not rethrown, so the returned task still completes normally.
        /// </summary>
        public async Task SetNickname(int id, string nickname)
        {
            try
            {
                await Task.Delay(200); // Let the UI catch up 
 
                _deviceManager.NicknameItem(id, nickname);
            }
            catch (Exception ex)
            {
                Ioc.Default.GetService<ILogProvider>().WriteLog(() => $"Exception occurred in  SetNickname() -- EX: {ex.Message}", LogType.GeneralLog, LogLevel.Debug, LogOutputType.LogFile);
            }
        }
        /// <summary>
        /// The cast throws InvalidCastException unless the injected manager is actually a
        /// KnownMeterReader.
        /// </summary>
        public void SerializeKnownMeters()
        {
            ((KnownMeterReader)_deviceManager).SerializeItems();
        }

        public Task SetAutoDownload(int id, DownloadEvent autoDownload, bool autoDelete)
        {
            return Task.CompletedTask;
        }

        public Task G4Restarting()
        {
             throw new NotSupportedException(); 
        }

        public Task<bool> VerifyUserString(int id)
        {
            return _tcpMonitor.VerifyUserField(id);
        }

        public Task ResetUsbDetection()
        {
            return Task.CompletedTask;
        }

        #region IDisposable

        private bool _isDisposed;

        /// <summary>
        /// Detaches only the handlers this service added to the aggregator and the three monitors.
        /// A second call does nothing because _isDisposed is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // If these are not initialized the unsubscribe will fail, then we fail the actual dispose
                    if (_connections != null)
                    {
                        _connections.ConnectionChange -= _connections_ConnectionChange;
                    }

                    if (_tcpMonitor != null)
                    {
                        _tcpMonitor.DeviceFound -= Monitor_DeviceFound;
                        _tcpMonitor.DeviceLost -= Monitor_DeviceLost;
                    }

                    if (_udpMonitor != null)
                    {
                        _udpMonitor.DeviceFound -= Monitor_DeviceFound;
                        _udpMonitor.DeviceLost -= Monitor_DeviceLost;
                    }

                    if (BleMonitor != null)
                    {
                        BleMonitor.DeviceFound -= Monitor_DeviceFound;
                        BleMonitor.DeviceLost -= Monitor_DeviceLost;
                    }
                }
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
    /// <summary>
    /// TCP monitor for mobile that adds one fixed endpoint when the connectivity check reports the
    /// expected Wi-Fi network, and that turns scheduled triggering into a no-op.
    /// </summary>
    public class MobileTCPMonitor : TcpMonitor
    {
        private readonly ILDCheckConnectivity _ldCheckWifi;

        public MobileTCPMonitor(KnownMeterManager devMan, ILogProvider logProvider, INetworkStatusInfo networkStatusInfo, IDeviceInfoQueryService deviceInfoQueryService, ILDCheckConnectivity ldCheckWifi) 
            : base(devMan, logProvider, networkStatusInfo, deviceInfoQueryService)
        {
            _ldCheckWifi = ldCheckWifi;
            // Called after _ldCheckWifi is assigned, so the endpoint list reflects the Wi-Fi check
            // at construction time.
            UpdateTcpList();
        }

        /// <summary>
        /// The base list is rebuilt first. The extra endpoint (port 80, not secure) is then
        /// appended while holding a lock on the endpoint list. A null checker or a failed check
        /// adds nothing.
        /// </summary>
        protected override void UpdateTcpList()
        {
            base.UpdateTcpList();
            lock (_monitoredEndPoints)
            {
                if (_ldCheckWifi?.CheckLDWifiSSID() ?? false)
                {
                    _monitoredEndPoints.Add(new EndpointEntry("192.168.1.1", 80, false));
                }
            }

        }

        public override Task ScheduleTrigger(Func<ILDConnection, Task> handler)
        {
            // No agressive wifi scanning on mobile
            return Task.CompletedTask;
        }

        /// <summary>
        /// Queries only while the monitor is running and the endpoint is still in the list,
        /// addressing it as host:port. Any exception marks that endpoint's device as lost and
        /// yields false. The skipped case logs a message and also yields false.
        /// </summary>
        public async override Task<bool> PingEndpoint(EndpointEntry endPoint, List<Task>? tasks = null)
        {
            bool result = false;
            try
            {
                if (_running && _monitoredEndPoints.Contains(endPoint))
                {
                   var data = await _deviceQuery.GetMeterStatus($"{endPoint.Host}:{endPoint.Port}", endPoint.Secure);
                   result = await ProcessScanResponse(data, endPoint);
                }
                else
                {
                    LogFileStd.WriteLog("The monitor is no longer running, all responses are being ignored",
                                           Logging, LogLevel.Debug, LogOutputType.LogFile);
                }
            }
            catch (Exception)
            {
                LostDevice(endPoint);
            }
            return result;
        }
    }
}
