/*
 * Watches a device detector and keeps one daemon-backed connection per attached meter, keyed by
 * the meter entry's id. When a device attaches, its id is marked pending. Some meter types are
 * first checked for boot mode. A daemon connection is then created, registered in _foundDevices
 * and retried until it reports a status, at which point DeviceFound is raised. Detach events and
 * daemon death both go through LostDevice, which unregisters and disposes the connection, returns
 * its port and raises DeviceLost. _lock orders registration against connect attempts,
 * _detectorLock orders connection creation against disposal, and _foundDevices and _toProcess are
 * each locked on themselves.
 */
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using NeoSmart.AsyncLock;
using BrireTo.SDK.LDConnectionStd.Interface;
using System.Collections.Generic;
using System.Reactive.Linq;
using DynamicData;
using System.Linq;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BrireTo.SDK.LDConnectionStd.Monitors
{
    public class LocalMonitor : IMonitor, IDisposable
    {
        /// <summary>
        /// Held while a new connection is stored in _foundDevices and around each connect attempt
        /// in AttemptConnection, including its 5-second retry delays, so attempts for different
        /// meters run one at a time.
        /// </summary>
        private readonly AsyncLock _lock;
        /// <summary>
        /// Taken asynchronously by FoundDevice around the Active check and connection creation, and
        /// synchronously by Dispose, so disposal and connection creation do not overlap.
        /// </summary>
        private readonly AsyncLock _detectorLock;
        /// <summary>
        /// Passed as the showWindow flag whenever a daemon process is launched or created.
        /// </summary>
        private readonly bool _showHLD;
        private readonly KnownMeterManager _deviceManager;
        private readonly IPersistenceManager _options;
        private readonly IDaemonFactory _daemonFactory;          
        /// <summary>
        /// At most one connection per meter id; CreateConnection disposes a connection that is
        /// already stored before replacing it.
        /// </summary>
        private readonly Dictionary<int, IDaemonConnection> _foundDevices = new Dictionary<int, IDaemonConnection>();
        /// <summary>
        /// Ids that have attached but have no connection yet. The Attached handler adds an id,
        /// FoundDevice removes it just before creating the connection, and LostDevice removes it
        /// when no connection exists. A detach during FoundDevice's waits therefore stops creation.
        /// </summary>
        private readonly HashSet<int> _toProcess = new HashSet<int>();
        private IDeviceDetector _detector;
        private bool _isDisposed;
        /// <summary>
        /// Static, so it is shared by every monitor; AttemptConnection stops retrying and skips its
        /// delays once it is set.
        /// </summary>
        public static bool ShuttingDown { get; set; } = false;
        public event EventHandler<ConnectionEventArgs> DeviceFound;
        public event AsyncEventHandler<ConnectionEventArgs> DeviceLost;
        public ConnectionType ConnectionType => _detector.ConnectionType;
        #region IMonitor
        public LogType Logging => LogType.Monitors;
        #endregion IMonitor

        #region Public 

        /// <summary>
        /// The detector may be null; the monitor then receives no attach or detach events, and
        /// StartMonitoring returns false. The HLD window is shown if either the argument or the
        /// persisted "Server"/"ShowHLD" option is true.
        /// </summary>
        public LocalMonitor(KnownMeterManager devMan, IDeviceDetector detector, IDaemonFactory daemonFactory, bool showHLD = false)
        {
            _lock = new AsyncLock();
            _detectorLock = new AsyncLock();
            _deviceManager = devMan;
            _options = _deviceManager.PersistenceManager;
            _daemonFactory = daemonFactory;
            _showHLD = showHLD || _options.Get("Server", "ShowHLD", defVal: false);
            _detector = detector;
            if (_detector != null)
            {
                // The detector is initialized before the handlers are subscribed.
                _detector.Initialize();
                _detector.Attached += _detector_Attached;
                _detector.Detached += _detector_Detached;
            }
        }

        public async Task ScheduleTrigger(Func<ILDConnection, Task> handler)
        {
            // Runs the handler on every found connection at the same time and finishes when all of
            // them are done. The dictionary is copied under its own lock, not _lock.
            List<IDaemonConnection> connections;
            lock (_foundDevices)
                connections = _foundDevices.Values.ToList();
            // Each handler is invoked inside Select while ToArray runs, so the synchronous part of
            // every handler runs in turn on the caller's thread. Only the asynchronous remainders
            // overlap.
            Task[] tasks = connections.Select( connection => handler(connection)).ToArray();

            await Task.WhenAll(tasks);
        }

        public void Refresh()
        {
            _detector.Refresh();
        }

        /// <summary>
        /// If there is no detector, this returns false.
        /// </summary>
        public async Task<bool> StartMonitoring() => _detector != null && await _detector.Start();

        public async Task StopMonitoring()
        {
            // Runs Stop on a thread-pool thread; the returned task completes when the detector's
            // Stop has returned.
            await Task.Run(() =>
            {
                this.Stop();
            });
        }

        public void Stop()
        {
            _detector?.Stop();
        }
        #endregion Public


        #region Private 

        private void _detector_Detached(object sender, DeviceDetectionEventArgs e)
        {
            LostDevice(e.Entry);
        }
        /// <summary>
        /// The id is marked pending before FoundDevice starts. The returned task is not awaited, so
        /// this handler returns at FoundDevice's first await.
        /// </summary>
        private void _detector_Attached(object sender, DeviceDetectionEventArgs e)
        {
            lock (_toProcess) _toProcess.Add(e.Entry.Id);
            FoundDevice(e.Entry, e.AuthRequired);
        }

        /// <summary>
        /// Launches the daemon with the "inbootmode" command and blocks the calling thread until
        /// the process exits. An exit code of 1 means boot mode; any other code means the meter is
        /// not in boot mode.
        /// </summary>
        private bool IsMeterInBootMode(string serialNumber, MeterType type)
        {
            var hldPath = _daemonFactory.StartProcess.ResolveHLDPath();

            var proc = _daemonFactory.StartProcess.LaunchLDDaemon(hldPath, $"inbootmode {serialNumber} {(int)type}", showWindow: _showHLD, logKey: "bootModeTest");
            proc.WaitForExit();

            bool bootMode = proc.ExitCode == 1;

            return bootMode;
        }

        private async Task FoundDevice(KnownMeterEntry entry, bool authRequired)
        {
            int id = entry.Id;
            string key = MeterKeyProvider.GetMeterKey(entry.Type, entry.SerialNumber);
            Console.WriteLine($"Found Device: {key}");

            // An id that already has a stored connection is ignored, so repeated attach events do
            // not create a second daemon.
            if (!_foundDevices.ContainsKey(id))
            {
                bool inBootMode = false;

                switch (entry.Type)
                {
                    // Only these three meter types get the boot-mode check, and only after a
                    // 5-second wait; every other type goes straight to connection creation.
                    case MeterType.LDAF1K:
                    case MeterType.LDAF2K3:
                    case MeterType.LDTestManager:
                        Console.WriteLine($"LocalMonitor: FoundDevice({key}): Checking if meter is in boot mode...");
                        await Task.Delay(TimeSpan.FromSeconds(5));
                        inBootMode = this.IsMeterInBootMode(entry.SerialNumber, entry.Type);
                        Console.WriteLine($"LocalMonitor: FoundDevice({key}): IsMeterInBootMode(): {inBootMode}");
                        break;
                    default:
                        break;
                }

                if (_detector != null)
                {
                    IDaemonConnection conn = null;

                    if (inBootMode)
                    {
                        // In boot mode the meter is excluded from the device manager and checked
                        // again after 10 seconds. If it is still in boot mode, a
                        // "FoundMeterInBootLoader" message with its id, serial number and type is
                        // sent; otherwise it is included again. conn stays null here, so no
                        // connection attempt follows.
                        Task.Run(async () =>
                        {
                            _deviceManager.Exclude(entry.Id);
                            await Task.Delay(TimeSpan.FromSeconds(10));
                            inBootMode = IsMeterInBootMode(entry.SerialNumber, entry.Type);
                            
                            if (inBootMode)
                            {
                                WeakReferenceMessenger.Default.Send(new MessagePayload("FoundMeterInBootLoader", new JObject()
                                {
                                    {"id", entry.Id },
                                    {"sn", entry.SerialNumber },
                                    {"type", (int)entry.Type }
                                }));
                            }
                            else
                            {
                                await _deviceManager.Include(entry.Id);
                            }
                        }).SafeFireAndForget();
                    }
                    else
                    {
                        using (await _detectorLock.LockAsync())
                        {
                            // A detector that is no longer active gets no new connection.
                            if (_detector.Active)
                            {
                                try
                                {
                                    bool pending;
                                    // Remove returns false when LostDevice already cleared the id
                                    // during the boot-mode wait, so a meter that detached in the
                                    // meantime gets no daemon.
                                    lock (_toProcess) pending = _toProcess.Remove(id);
                                    if (pending)
                                    {

                                        conn = await this.CreateConnection(entry, authRequired);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure while creating the connection is only logged; conn
                                    // stays null, so AttemptConnection is skipped.
                                    string json = ex.ToFullExceptionString();
                                    Console.WriteLine($"LocalMonitor: FoundDevice({key}): Creating the Connection threw an exception: {json}");
                                }
                            }
                        }
                    }

                    if (conn != null)
                    {
                        await AttemptConnection(key, conn);
                    }
                }
            }
        }

        private ConnectionParams CreateConnectionParams(MeterType type, string serialNumber, int id, DeviceType deviceType, bool authRequired)
        {
            // The daemon is always addressed on the loopback host without TLS. daemonArgs is not
            // set here; CreateConnection fills it in after building the device connection string.
            var connectionParams = new ConnectionParams
            {
                connectionType = _detector.ConnectionType,
                deviceType = deviceType,
                meterType = type,
                serialNumber = serialNumber,
                host = "127.0.0.1",
                port = 0,
                useSecure = false,
                useDefaultPort = false,
                daemonPath = _daemonFactory.StartProcess.ResolveHLDPath(),
                isAuthRequired = authRequired,
                id = id
            };

            return connectionParams;
        }

        private async Task<IDaemonConnection> CreateConnection(KnownMeterEntry entry, bool authRequired)
        {
            MeterType type = entry.Type;
            string serialNumber = entry.SerialNumber;
            int id = entry.Id;

            DeviceType deviceType = TaldeFen.GetDeviceTypeFromMeterType(type);

            var connectionParams = CreateConnectionParams(type, serialNumber, id, deviceType, authRequired);

            string connStr = StringAttributeExtensions.GetConnectionString(type);
            string btleStr = string.Empty;

            // A positive COM port number selects the port-based connection string; otherwise the
            // detector's connection type is used.
            if (entry.ComPortNumber > 0)
            {
                btleStr = DaemonConnection.BuildConnectionString(entry.ComPortNumber, serialNumber, connStr);
            }
            else
            {
                btleStr = DaemonConnection.BuildConnectionString(_detector.ConnectionType, serialNumber, connStr);
            }
            var devResourcePath = _daemonFactory.StartProcess.ResolveHLDResourcePath();
            // With port 0 and a device type whose value is 3, this gives -p 0 -d 3 -c "<conn
            // string>" -r "<resource path>".
            connectionParams.daemonArgs = $"-p {connectionParams.port} -d {(int)deviceType} -c \"{btleStr}\" -r \"{devResourcePath}\"";
            // Only BLE detectors add the -blePort argument.
            if(_detector is IBleDetector bleDetector)
            {
                connectionParams.daemonArgs += $" -blePort {bleDetector.BlePort}";
            }

            IDaemonConnection conn = await _daemonFactory.CreateAsync(connectionParams, LDEnvironmentLegacy.Debug, _showHLD);

            // CreateAsync may return null; nothing is then registered, and FoundDevice skips
            // AttemptConnection.
            if (conn != null)
            {
                await conn.RefreshAllKeys();

                using (await _lock.LockAsync())
                {
                    // DiedCompletely is subscribed before the connection is stored, so a death
                    // signal can reach LostDevice once the connection is in the dictionary.
                    conn.DiedCompletely += Conn_DiedCompletely;

                    lock (_foundDevices)
                    {
                    // If a connection for this id is already stored, it is disposed before the new
                    // one takes its place.
                    if (_foundDevices.ContainsKey(id))
                    {
                        _foundDevices[id].Dispose();
                        _foundDevices[id] = conn;
                    }
                    else
                    {
                        _foundDevices.Add(id, conn);
                    }
                    }
                }
            }
            return conn;
        }

        /// <summary>
        /// Makes up to 30 attempts, normally 5 seconds apart, which adds up to about 145 seconds of
        /// waiting at most. The loop ends on success, when the tries run out, on shutdown, when the
        /// connection is disposed, or when it is no longer the one registered for its id.
        /// </summary>
        private async Task AttemptConnection(string key, IDaemonConnection conn)
        {
            bool? connected = null;
            int triesLeft = 30;

            while (triesLeft > 0 && connected == null && !LocalMonitor.ShuttingDown && conn != null && !conn.IsDisposed)
            {
                using (await _lock.LockAsync())
                {
                    // If this connection was removed or replaced, connected becomes false, which
                    // closes it and sends HldConnectionFailure after the loop.
                    if (_foundDevices.TryGetValue(conn.Id, out IDaemonConnection d) && d == conn)
            {
                        using (var result = await conn.ConnectAsync())
            {
                            // The status may come under "Status" or "status". A null result or a
                            // status that is not a JSON object counts as a failed reply.
                            var status = (result?.Json?["Status"] ?? result?.Json?["status"]) as JObject;

                            if (status != null)
                            {
                                try
                                {
                                    // Each version accepts either key spelling and becomes an
                                    // empty string when neither key is present.
                                    conn.FirmwareVersion = (status["fw_ver"] ?? status["fwVer"] ?? (JToken)"").ToString().Trim();
                                    conn.HldVersion = (status["sHldVersion"] ?? status["hldVer"] ?? (JToken)"").ToString().Trim();
                        // DeviceFound is raised while _lock is still held, so its handlers run
                        // before any other connect attempt can start.
                        DeviceFound?.Invoke(this, new ConnectionEventArgs(conn, ConnectionState.Found));
                                    connected = true;
                                    Console.WriteLine($"Succeeded in connecting to {conn?.ModelKey} on {conn?.BaseUrl}");
                                }
                                catch (Exception ex)
                                {
                                    string json = ex.ToFullExceptionString();
                                    Console.WriteLine($"LocalMonitor: AttemptConnection({conn?.ModelKey} on {conn?.BaseUrl}): Exception: {json}");
                                    if (--triesLeft == 0)
                                    {
                                        connected = false;
                                    }
                                    else if (!LocalMonitor.ShuttingDown)
                                    {
                                        await Task.Delay(5000);
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine($"Failed in connecting to {conn?.ModelKey} on {conn?.BaseUrl}");
                                // A failed reply uses up a try, as does an exception while
                                // reading the status.
                                if (--triesLeft == 0)
                                {
                                    connected = false;
                                }
                                else
                                {
                                    if (!LocalMonitor.ShuttingDown)
                                    {
                                        // triesLeft starts at 30, so a restart happens when it
                                        // drops to 20 and to 10, that is after the 10th and the
                                        // 20th failed reply. The exception path never restarts.
                                        if (triesLeft % 10 == 0) conn.Restart();
                                        await Task.Delay(5000);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        connected = false;
                    }
                }
            }
            // A null result, meaning shutdown or disposal, skips this step. Only an
            // explicit failure closes the connection and reports HldConnectionFailure.
            if (connected == false)
            {
                await conn.Close(false, true);
                WeakReferenceMessenger.Default.Send(new MessagePayload("HldConnectionFailure", key));
            }
        }

        /// <summary>
        /// The handler is unsubscribed first, so a repeated death signal from the same connection
        /// does not run LostDevice again. The meter entry is looked up by the connection's id.
        /// </summary>
        private void Conn_DiedCompletely(object sender, EventArgs e)
        {
            if (sender is IDaemonConnection conn)
            {
                var entry = _deviceManager.GetEntry(conn.Id);

                conn.DiedCompletely -= Conn_DiedCompletely;
                this.LostDevice(entry);
            }
        }

        private void LostDevice(KnownMeterEntry entry)
        {
            IDaemonConnection connection = null;
            // The entry is removed under the dictionary lock, and the connection is disposed only
            // after the lock is released.
            lock (_foundDevices)
            {
                if (_foundDevices.TryGetValue(entry.Id, out connection))
                {
                    _foundDevices.Remove(entry.Id);
                }
            }
            if (connection != null)
            {
                // The port and daemon presence are read before Dispose. The port goes back to the
                // factory only when the connection had a daemon process.
                var port = connection.Port;
                var shouldRet = connection.Daemon != null;
                Console.WriteLine($"{ConnectionType} Lost {connection.ModelKey} at {connection.Host}:{connection.Port}");
                connection?.Dispose();
                if (shouldRet)
                {
                    this._daemonFactory.ReturnPort(port);
                }
                // DeviceLost receives the connection after it has been disposed.
                DeviceLost?.Invoke(this, new ConnectionEventArgs(connection, ConnectionState.Lost));
            }
            else
            {
                // With no stored connection, clearing the pending id stops a FoundDevice that is
                // still waiting from creating one for a device that has already gone.
                lock (_toProcess) _toProcess.Remove(entry.Id);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // The synchronous lock waits for a FoundDevice that is creating a connection.
                    // The detector's handlers are removed before it is disposed, so no new attach
                    // or detach events arrive.
                    using (_detectorLock.Lock())
                    {
                        this.Stop();

                        if (_detector != null)
                        {
                            _detector.Attached -= _detector_Attached;
                            _detector.Detached -= _detector_Detached;
                            _detector.Dispose();
                        }

                        Dictionary<ILDConnection, Task> dict = new Dictionary<ILDConnection, Task>();

                        foreach (var kvp in _foundDevices)
                        {
                            var conn = kvp.Value;

                            if (conn != null)
                            {
                                // All connections start closing together, each mapped to its Close
                                // task.
                                dict.Add(conn, conn.Close(false, true));
                            }
                        }
                        try
                        {
                            // WaitAll returns false once 5 seconds pass with some Close still
                            // running. The daemon process of each connection whose Close has not
                            // completed is then killed.
                            if (!Task.WaitAll(dict.Select(t => t.Value).ToArray(), 5000))
                            {
                                var failed = dict.Where(t => !t.Value.IsCompleted);
                                LogFileStd.WriteLog(() => $"{failed.Count()} HLD(s) failed to close in the given time limits, kill processes...");
                                foreach (var fail in failed)
                                {
                                    if (fail.Key is IDaemonConnection daemon)
                                    {
                                        daemon.Daemon?.Kill();
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Faulted Close tasks surface here as an exception and are only
                            // logged.
                            LogFileStd.Error(ex);
                        }
                    }

                    // With the detector cleared, StartMonitoring returns false and Stop does
                    // nothing.
                    _detector = null;
                }

                // The flag makes later Dispose calls return without doing anything; with disposing
                // false, only the flag is set.
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion Private
    }
}
