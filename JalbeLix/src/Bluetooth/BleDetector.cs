/*
 * Bridges BLE meters to local TCP clients and reports meters being attached and detached.
 * Initialize picks a BLE adapter and opens a loopback listener. Start begins scanning and launches
 * two background loops: one accepts TCP clients that name a BLE id and records them as routes, and
 * the other polls each route for length-prefixed commands and forwards them to the adapter. Data
 * received from the adapter is buffered per id and written back to that route's client once a
 * line-feed or ETX byte arrives. Discovery, loss and the meter manager's hide and forget events
 * keep _activeMeters in step and raise Attached or Detached.
 */
using BrireTo.SelmeVex.VelmeRa.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Interface.Bluetooth;
using BrireTo.SDK.LDConnectionStd.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace JalbeLix.Bluetooth
{
    public class BleDetector : IDeviceDetector, IDisposable
    {
        #region event

        public event EventHandler<DeviceDetectionEventArgs> Attached;
        public event EventHandler<DeviceDetectionEventArgs> Detached;
        #endregion

        #region property

        private IBleAdapter _bleAdapter;
        private readonly ILogProvider _logProvider;
        private readonly IPersistenceManager _options;
        private KnownMeterManager _meterMgr;
        public ConnectionType ConnectionType => ConnectionType.WiFi;
        /// <summary>
        /// Maps each BLE id to the TCP client that claimed it, plus bytes received from that device
        /// but not yet forwarded. The accept loop, the poll loop and the adapter callbacks all
        /// touch it, which is why most access takes its lock.
        /// </summary>
        private Dictionary<string, (TcpClient tcpclient, List<byte> data)> _bleRoutes = new Dictionary<string, (TcpClient tcpclient, List<byte> data)>();
        /// <summary>
        /// Maps a known-meter entry id to the BLE id it was attached under, so that Detached can
        /// report that BLE id later.
        /// </summary>
        private Dictionary<int, string> _activeMeters = new Dictionary<int, string>();
        /// <summary>
        /// Keeps its default LogType unless "-logble" is on the command line, and is passed to
        /// every LogFileStd call here.
        /// </summary>
        private LogType Logging { get; set; }

        private TcpListener _tcpListener;
        /// <summary>
        /// Loopback port for the relay; both constructors default it to 2502.
        /// </summary>
        private ushort _port;

        //For debug
        private int test_counter;

        public bool Active { get; set; }

        private string cur_id = "";
        #endregion

        #region method
        public BleDetector(ILogProvider logProvider, KnownMeterManager meterMgr, ushort port = 2502)
            : this(logProvider, null, meterMgr, port)
        {
        }

        /// <summary>
        /// Subscribes to the meter manager at construction, so its events can arrive before
        /// Initialize. The Unhidden and Forgotten handlers call _bleAdapter, which only Initialize
        /// sets.
        /// </summary>
        public BleDetector(ILogProvider logProvider, IPersistenceManager options, KnownMeterManager meterMgr, ushort port = 2502)
        {
            _logProvider = logProvider;
            _options = options;
            _meterMgr = meterMgr;
            _meterMgr.Hidden += MeterMgr_Hidden;
            _meterMgr.Unhidden += MeterMgr_Unhidden;
            _meterMgr.Forgotten += MeterMgr_Forgotten;
            _port = port;
        }

        /// <summary>
        /// Forgetting an attached meter detaches it and then passes its meter key to the adapter's
        /// Include. Meters not in _activeMeters are ignored.
        /// </summary>
        private void MeterMgr_Forgotten(object sender, KnownMeterEntry e)
        {
            if (_activeMeters.ContainsKey(e.Id))
            {
                string key = MeterKeyProvider.GetMeterKey(e.Type, e.SerialNumber);
                LostDevice(e);
                _bleAdapter.Include(key);
            }
        }

        private void MeterMgr_Unhidden(object sender, KnownMeterEntry e)
        {
            string id = MeterKeyProvider.GetMeterKey(e.Type, e.SerialNumber);
            _bleAdapter.Include(id);
        }

        /// <summary>
        /// Hiding only detaches the meter; unlike Forgotten, it does not call Include.
        /// </summary>
        private void MeterMgr_Hidden(object sender, KnownMeterEntry e)
        {
            if (_activeMeters.ContainsKey(e.Id))
            {
                LostDevice(e);
            }
        }
        /// <summary>
        /// If the entry id has no mapping, TryGetValue leaves id null and Detached is still raised
        /// with a null Id.
        /// </summary>
        private void LostDevice(KnownMeterEntry entry)
        {
        string id;
        _activeMeters.TryGetValue(entry.Id, out id);
        _activeMeters.Remove(entry.Id);
        Detached?.Invoke(this, new DeviceDetectionEventArgs()
        {
                    Entry = entry,
                    Id = id,
                    ConnectionType = ConnectionType,
                    MeterType = entry.Type,
                    SerialNumber = entry.SerialNumber
                });
    }

        public void Initialize()
        {
            //For debug
            bool isEnableBleLog = LDEnvironmentLegacy.CommandLineArgs.Any(a => a.ToLower() == "-logble");
            if (isEnableBleLog)
            {
                Logging = LogType.BleComm;
            }

            bool windows10 = ConsoleHelper.IsWindows10OrGreater();
            // Any exception while loading LDWin10BLE clears windows10 so that the SolreTix path
            // runs. A failure there is not caught, so Initialize throws before the handlers and
            // the listener are set up.
            if (windows10)
            {
                try
                {
                    Console.WriteLine("Attempting to get a ble adapter from LDWin10BLE.");
                    _bleAdapter = DynamicLoader.Create<IBleAdapter>("LDWin10BLE", _logProvider, _options);
                    Console.WriteLine("Succeeded in getting a ble adapter from LDWin10BLE.");
                }
                catch
                {
                    Console.WriteLine("Failed to get a ble adapter from LDWin10BLE.dll, falling back to SolreTix.");
                    windows10 = false;
                }
            }

            if (!windows10)
            {
                Console.WriteLine("Attempting to get a ble adapter from SolreTix.");
                _bleAdapter = DynamicLoader.Create<IBleAdapter>("SolreTix", _logProvider, _options);
                Console.WriteLine("Succeeded in getting a ble adapter from SolreTix.");
            }

            _bleAdapter.DeviceFound += BleAdapter_DeviceFound;
            _bleAdapter.AdvertiseUpdate += BleAdapter_AdvertiseUpdate;
            _bleAdapter.Receive += BleAdapter_Receive;
            _bleAdapter.DeviceLost += BleAdapter_DeviceLost;

            //Only the HLDs this server starts on this machine connect to the relay.
            _tcpListener = new TcpListener(IPAddress.Loopback, _port);
            // The listener starts here, but clients are accepted only after Start launches
            // TcpLoop.
            _tcpListener.Start();
        }

        /// <summary>
        /// Handshake: a 4-byte length read by BitConverter in machine byte order, then that many
        /// ASCII bytes naming the BLE id. On a little-endian machine, 05 00 00 00 followed by five
        /// characters gives a 5-byte id.
        /// </summary>
        private async Task TcpLoop()
        {
            while (Active)
            {
                try
                {
                    byte[] buffer = new byte[16];
                    TcpClient client = await _tcpListener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    if (stream.Read(buffer, 0, 4) != 4)
                    {
                        client.Close();
                        continue;
                    }
                    int length = BitConverter.ToInt32(buffer, 0);
                    // The 16-byte buffer caps the id length, so any length outside 0 to 16 closes
                    // the client.
                    if (length < 0 || length > buffer.Length)
                    {
                        client.Close();
                        continue;
                    }
                    stream.Read(buffer, 0, length);
                    var bleId = ASCIIEncoding.ASCII.GetString(buffer, 0, length);

                    lock (_bleRoutes)
                    {
                        // A second client for the same id replaces the first. The old client is
                        // closed and its pending received bytes are discarded.
                        if (!_bleRoutes.ContainsKey(bleId))
                            _bleRoutes.Add(bleId, (client, new List<byte>()));
                        else
                        {
                            _bleRoutes[bleId].tcpclient.Close();
                            _bleRoutes[bleId] = (client, new List<byte>());
                        }
                    }

                }
                catch (Exception e)
                {
                    await Task.Delay(500); //500ms 延遲主要是避免極端狀況下，會佔據Process大量时间。
                    Console.WriteLine("Error occured in TcpLoop: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Every 100 ms, forwards one queued command per route to the adapter. Routes are copied
        /// under the lock so that sockets are read without holding it while TcpLoop or DeviceLost
        /// change the map.
        /// </summary>
        private async Task TcpClientLoop()
        {
            while (Active)
            {
                try
                {
                    List<KeyValuePair<string, (TcpClient tcpclient, List<byte> data)>> snapshot = null;
                    lock (_bleRoutes)
                    {
                        snapshot = _bleRoutes.ToList();
                    }
                    foreach (var item in snapshot)
                    {
                        try
                        {
                            if (item.Value.tcpclient.Available > 0)
                            {
                                var stream = item.Value.tcpclient.GetStream();
                                byte[] buffer = new byte[4];
                                int headerRead = stream.Read(buffer, 0, 4);
                                int length = BitConverter.ToInt32(buffer, 0);
                                // The whole payload must already be buffered once the header is
                                // read. Otherwise, or on a short header or a negative length, the
                                // client is closed and its route is dropped.
                                if (headerRead != 4 || length < 0 || length > item.Value.tcpclient.Available)
                                {
                                    item.Value.tcpclient.Close();
                                    lock (_bleRoutes)
                                    {
                                        _bleRoutes.Remove(item.Key);
                                    }
                                    continue;
                                }
                                // The extra byte holds a carriage return appended to every
                                // command. For example, a length of 4 with payload "PING" goes out
                                // as the 5 bytes "PING\r".
                                byte[] datasend = new byte[length + 1];
                                stream.Read(datasend, 0, length);
                                datasend[length] = (byte)13;

                                // Commands containing "AdvData" are still sent, but are not
                                // logged.
                                if (!Encoding.ASCII.GetString(datasend).Contains("AdvData")) //Disable AdvData log
                                    LogFileStd.WriteLog(item.Key + ": " + "Send " + Encoding.ASCII.GetString(datasend), Logging);
                                _bleAdapter.Send(item.Key, datasend);
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // A client that was disposed elsewhere loses its route here.
                            lock (_bleRoutes)
                            {
                                _bleRoutes.Remove(item.Key);
                            }
                        }
                    }
                    await Task.Delay(100);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + e.StackTrace);
                    await Task.Delay(100);
                }
            }
            // After Active is cleared, every remaining route client is disposed, but the map
            // entries stay in place.
            List<KeyValuePair<string, (TcpClient, List<byte>)>> snapshot1 = null;
            lock (_bleRoutes)
            {
                snapshot1 = _bleRoutes.ToList();
            }
            foreach (var item in snapshot1)
            {
                item.Value.Item1.Dispose();
            }
        }
        public Task<bool> Start()
        {
            // Does nothing unless Initialize has set the adapter, and returns the current Active
            // value.
            if (_bleAdapter != null)
            {
                Active = true;
                _bleAdapter.StartScanning();
                Task.Run(TcpLoop);
                Task.Run(TcpClientLoop);
            }
            return Task.FromResult(Active);
        }

        public void Stop()
        {
            if (_bleAdapter != null)
            {
                // Clearing Active lets both loops end at their next check. TcpLoop makes that
                // check only after its pending accept completes.
                Active = false;
                _bleAdapter.StopScanning();
            }
        }
        public void Refresh()
        {
        }

        private void BleAdapter_DeviceLost(object sender, DeviceDetectionEventArgs e)
        {
            LogFileStd.WriteLog(e.Id + ": " + "Lost", Logging);
            // Detached is raised only if the manager has a non-fixed-site entry for this meter.
            // The route for the BLE id is closed and removed either way.
            var entry = _meterMgr.GetNonFixedSite(e.MeterType, e.SerialNumber);
            if (entry != null)
            {
                LostDevice(entry);
            }

            lock (_bleRoutes)
            {
                if (_bleRoutes.ContainsKey(e.Id))
                {
                    _bleRoutes[e.Id].tcpclient.Close();
                    _bleRoutes.Remove(e.Id);
                }
            }
        }

        /// <summary>
        /// Bytes accumulate per id until a chunk contains LF (10) or ETX (3); then the whole
        /// accumulation is written to the client and cleared. For example, chunks "OK" then "1\n"
        /// produce a single write of "OK1\n". Data for ids without a route is dropped.
        /// </summary>
        private void BleAdapter_Receive(object sender, BleDataIdEventArgs e)
        {
            //data from BleAdapter are from a returned TxChar of bleId 
            if (_bleRoutes.ContainsKey(e.Id))
            {
                _bleRoutes[e.Id].data.AddRange(e.Data);
                if (e.Data.Contains((byte)10) ||
                    e.Data.Contains((byte)3))
                {
                    var stream = _bleRoutes[e.Id].tcpclient.GetStream();
                    var skipped = 0;

                    var leng = _bleRoutes[e.Id].data.Count - skipped;
                    byte[] buffer = _bleRoutes[e.Id].data.Skip(skipped).ToArray();
                    if (!e.IsAdvertisingData)
                    {
                        LogFileStd.WriteLog(e.Id + ": " + "Read " + Encoding.ASCII.GetString(buffer), Logging);
                    }

                    stream.Write(buffer, 0, leng);
                    string data = Encoding.ASCII.GetString(_bleRoutes[e.Id].data.ToArray());
                    // Carriage returns are widened only for the console byte count, which is
                    // printed only when the event reports a connection.
                    data = data.Replace("\r", "\r\n");

                    if (e.IsConnected) Console.WriteLine($"From {e.Id}: {data.Length} Bytes");
                    _bleRoutes[e.Id].data.Clear();
                }
            }
        }

        //For Debug
        private void BleAdapter_AdvertiseUpdate(object sender, BleAdvDataEventArgs e)
        {
            // Counts advertising updates and records the id only on the fifth update.
            test_counter++;
            if (test_counter == 5)
            {
                cur_id = e.Id;
            }
        }

        private void BleAdapter_DeviceFound(object sender, BleAdvDataEventArgs e)
        {
            Console.WriteLine($"Found new BLE Device! {e.Id}, SN: {e.AdvData.SerialNumber} RSSI: {e.AdvData.Rssi}, RunTime: {e.AdvData.Runtime}, Leq: {e.AdvData.Leq} ");
            LogFileStd.WriteLog(e.Id + ": " + "Found", Logging);

            // Every discovery registers the serial with the manager. Attached is raised only when
            // the manager says to report the meter, and it is raised again on each such discovery.
            // _activeMeters keeps the first BLE id seen for the entry.
            int entryId = _meterMgr.AddDiscovered(MeterType.Bluetooth, e.AdvData.SerialNumber);
            if (_meterMgr.ShouldReportNonFixedSite(MeterType.Bluetooth, e.AdvData.SerialNumber))
            {
                KnownMeterEntry entry = _meterMgr.GetEntry(entryId);
                if (!_activeMeters.ContainsKey(entryId))
                {
                    _activeMeters.Add(entryId, e.Id);
                }

                Attached?.Invoke(this, new DeviceDetectionEventArgs()
                {
                    Entry = entry,
                    ConnectionType = ConnectionType,
                    Id = e.Id,
                    MeterType = MeterType.Bluetooth,
                    SerialNumber = e.AdvData.SerialNumber
                });
            }
        }
        #endregion

        #region dispose
        private bool disposedValue;

        /// <summary>
        /// disposedValue turns repeat calls into no-ops. Scanning stops before the adapter is
        /// disposed, and route clients are then disposed without being removed from the map.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _bleAdapter.StopScanning();
                    _bleAdapter.Dispose();
                    foreach (var r in _bleRoutes)
                    {
                        r.Value.tcpclient.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }
}
