using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using CommunityToolkit.Mvvm;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO.Ports;

namespace BrireTo.Tools.WinSpecific
{
    /// <summary>
    /// The detector reads Windows device data through WMI and the registry, so it only runs on
    /// Windows.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class UsbDetector : IUsbDetector
    {
        #region structs

        /// <summary>
        /// One meter found during a scan. Id is the number the meter manager assigns, and DeviceId
        /// is the system device path used as the key for presence times.
        /// </summary>
        public struct DeviceEntry
        {
            public int Id;
            public MeterType Type;
            public string SerialNumber;
            public string DeviceId;
            public bool AuthRequired;
            /// <summary>
            /// Filled only by the registry fallback, which parses it from the port name. The other
            /// sources leave it at 0.
            /// </summary>
            public int ComPortNum;
        }

        #endregion structs



        #region private const fields

        private const UInt16 LD_VID = 0x15A3;
        private const UInt16 PID_831 = 0x0100;      //256
        private const UInt16 PID_831C_SECURE = 0x0101;
        private const UInt16 PID_HVM = 0x0200;
        private const UInt16 PID_730 = 0x0300;
        private const UInt16 PID_821 = 0x0321;
        private const UInt16 PID_721 = 0x0322;
        private const UInt16 PID_821SE = 0x0323;
        private const UInt16 PID_721SE = 0x0324;
        private const UInt16 PID_PRO_616 = 0x0325;
        private const UInt16 PID_1150 = 0x0401;
        private const UInt16 PID_1200 = 0x0402;
        private const UInt16 PID_1250 = 0x0403;

        #endregion private const fields



        #region private static readonly fields

        /// <summary>
        /// The result is "VID_" plus four uppercase hex digits. Device ID strings are matched
        /// against it with Contains.
        /// </summary>
        private static readonly string LD_VID_STR = "VID_" + LD_VID.ToString("X4");

        private static readonly string PID_730_STR = "PID_" + PID_730.ToString("X4");
        private static readonly string PID_821_STR = "PID_" + PID_821.ToString("X4");
        private static readonly string PID_721_STR = "PID_" + PID_721.ToString("X4");
        private static readonly string PID_821SE_STR = "PID_" + PID_821SE.ToString("X4");
        private static readonly string PID_721SE_STR = "PID_" + PID_721SE.ToString("X4");
        private static readonly string PID_PRO_616_STR = "PID_" + PID_PRO_616.ToString("X4");
        private static readonly string PID_HVM_STR = "PID_" + PID_HVM.ToString("X4");
        private static readonly string PID_831_STR = "PID_" + PID_831.ToString("X4");
        private static readonly string PID_831C_SECURE_STR = "PID_" + PID_831C_SECURE.ToString("X4");
        private static readonly string PID_CAL1150_STR = "PID_" + PID_1150.ToString("X4");
        private static readonly string PID_CAL1200_STR = "PID_" + PID_1200.ToString("X4");
        private static readonly string PID_CAL1250_STR = "PID_" + PID_1250.ToString("X4");


        /// <summary>
        /// Known device GUIDs
        /// </summary>
        private static readonly Guid DFU_GUID = new Guid("{3FE809AB-FB91-4CB5-A643-69670D52366E}");

        /// <summary>
        /// Only four decimal digits after "PID_" match. The digits are then read as hex, so
        /// "PID_0321" gives 0x0321.
        /// </summary>
        private static Regex s_extractPid = new Regex("PID_(\\d{4})");

        #endregion private static readonly fields



        #region private and internal fields

        private readonly ILogFile _log;
        [ExcludeFromCodeCoverage]
        public event EventHandler<DeviceDetectionEventArgs>? Attached;
        [ExcludeFromCodeCoverage]
        public event EventHandler<DeviceDetectionEventArgs>? Detached;
        /// <summary>
        /// True while a scan is running. It is only read or written under _mutexKey, except for the
        /// reset in the finally block of EnumerateCurrentDevices.
        /// </summary>
        private Boolean _mutexSemaphore = false;
        private object _mutexKey = new();

        /// <summary>
        /// Used to know if a USB BLE chip has been added or removed
        /// </summary>
        private Boolean _bleDongleFound = false;

        /// <summary>
        /// Tracks how many times PauseMonitorUsb() has been called. Monitoring is only
        /// resumed when this equals 0.
        /// </summary>
        private int _waiting = 0;

        /// <summary>
        /// Holds the meters currently reported as attached
        /// </summary>
        private Dictionary<int, string> _activeMeters = new Dictionary<int, string>();

        /// <summary>
        /// Timestamps of last USB scan where meter was present
        /// </summary>
        private Dictionary<string, double> _lastActiveMarks = new Dictionary<string, double>();

        // remember extended properties that should go with device reports
        private Dictionary<string, JObject> _extendedProperties = new Dictionary<string, JObject>();

        /// <summary>
        /// Managers list of unknown meters
        /// </summary>
        private KnownMeterManager _meterMgr;
        private bool disposedValue;

        /// <summary>
        /// Remember how long ago was EnumerateCurrentDevices was last called
        /// </summary>
        private double _lastScanTime;

        #endregion private and internal fields





        #region public properties

        /// <summary>
        /// Returns this object's connection type.
        /// </summary>
        public ConnectionType ConnectionType
        {
            get { return ConnectionType.USB; }
        }
        /// <summary>
        /// Determines if the object is actively watching for connections.
        /// </summary>
        public bool Active { get; set; }

        #endregion public properties

        #region constructor

        public UsbDetector(KnownMeterManager meterMgr, ILogProvider logProvider)
        {
            this._meterMgr = meterMgr;
            // These subscriptions are removed in Dispose(bool). Without that, the manager would
            // keep this detector alive.
            _meterMgr.Hidden += MeterMgr_Hidden;
            _meterMgr.Unhidden += MeterMgr_Unhidden;
            _meterMgr.Forgotten += MeterMgr_Forgotten;
            _log = logProvider?.GetLog(LogType.MeterConnectionsLog)!;
        }

        /// <summary>
        /// A forgotten meter is reported as detached at once. A rescan follows so that it can be
        /// rediscovered under a new id if it is still plugged in.
        /// </summary>
        private void MeterMgr_Forgotten(object? sender, KnownMeterEntry e)
        {
            if (_activeMeters.ContainsKey(e.Id))
            {
                LostDevice(e);
                EnumerateCurrentDevices();
            }
        }

        /// <summary>
        /// Blocks so that the unhidden meter is reported before the handler returns. This applies
        /// unless another caller is already waiting.
        /// </summary>
        private void MeterMgr_Unhidden(object? sender, KnownMeterEntry e)
        {
            EnumerateCurrentDevices(true);
        }

        /// <summary>
        /// Only a meter currently reported as attached gets a Detached event. Hiding an absent
        /// meter does nothing.
        /// </summary>
        private void MeterMgr_Hidden(object? sender, KnownMeterEntry e)
        {
            if (_activeMeters.ContainsKey(e.Id))
            {
                LostDevice(e);
            }
        }

        #endregion constructor

        #region public static and semi-static methods

        [ExcludeFromCodeCoverage]
        public void Initialize() {}

        [ExcludeFromCodeCoverage]
        public Task<Boolean> Start()
        {
            // Active must be set before the scan, because EnumerateCurrentDevices returns at once
            // while it is false.
            Active = true;
            EnumerateCurrentDevices();
            return Task.FromResult(true);
        }

        [ExcludeFromCodeCoverage]
        public void Stop()
        {
            Active = false;
        }
        [ExcludeFromCodeCoverage]
        public void Include(int id)
        {
            // Removing the id makes the next scan raise Attached for this meter again if it is
            // still present.
            _activeMeters.Remove(id);
            EnumerateCurrentDevices();
        }

        /// <summary>
        /// Call to force an enumeration of USB devices. Does nothing if the detector
        /// is not active.
        /// </summary>
        public void Refresh()
        {
            EnumerateCurrentDevices();
        }

        /// <summary>
        /// Adding or removing a device, or inserting a disk may cause the DeviceInfo
        /// handler to run an enumeration of USB devices. The first instance to request
        /// an enumeration of devices will succeed. Subsequent requests, which may be
        /// from the DeviceInfo handler thread instance should not complete a USB scan
        /// because doing so can cause us to miss a USB state transition that didn't get
        /// picked up properly. Ref: NGROK-14611
        /// 
        /// This method can be called by any entity, which may be initiated by a device 
        /// add or remove or disk inserted event. However, for clarity of the type of 
        /// request being made, this method should not be called directly. Instead, you 
        /// should call Refresh() or an optional method that exposes a parameter.       
        /// </summary>
        /// <param name="block">true blocks until the enumeration completes</param>
        public void EnumerateCurrentDevices(Boolean block = false)
        {
            _log?.Write(LogLevel.Debug, "Starting EnumerateCurrentDevices...", LogOutputType.LogFile);
            // An inactive detector never scans. Stop therefore silences the Attached and Detached
            // events without clearing state.
            if (!Active)
            {
                _log?.Write(LogLevel.Debug, "UsbDetector is not active.", LogOutputType.LogFile);
                return;
            }
            _log?.Write(LogLevel.Debug, "Attempting to enumerate USB devices, acquiring lock...", LogOutputType.LogFile);
            // When the flag is taken and block is false, the request is dropped rather than
            // queued.
            if (AcquireLockOrSkip(block))
            {
                _log?.Write(LogLevel.Debug, "Lock acquired, enumerating USB devices.", LogOutputType.LogFile);
                try
                {
                    var items = new List<DeviceEntry>();

                    List<DeviceEntry> managementObjectsList = null;
                    try
                    {
                        // The WMI query is the primary source. The registry walk is used only when
                        // the query throws.
                        managementObjectsList = this.ProcessManagementObjects();
                    }
                    catch (Exception)
                    {
                        managementObjectsList = EnumerateAvailableMeters();
                    }

                    // LibUsb results are appended after the WMI or registry results. The same
                    // meter may appear twice, but ProcessFoundDevices skips ids already active.
                    List<DeviceEntry> libUsbList = ProcessLibUsbDevices();
                    items.AddRange(managementObjectsList);
                    items.AddRange(libUsbList);

                    // Found devices must be processed before lost ones. UpdateLastActive ran
                    // during the collection calls above, so the lost pass sees fresh marks.
                    ProcessFoundDevices(items);
                    ProcessLostDevices();

                    CheckForDFUDevices();

                    CheckForBLEDongleChanges();

                    // Stamped after ProcessLostDevices, so the next scan compares marks against
                    // this moment. For example, a meter last marked at 1000 ms is lost once a scan
                    // finishing at 1500 ms is followed by a scan that does not see it.
                    _lastScanTime = (DateTime.Now - SlmConstants.Epoch).TotalMilliseconds; 
                    
                     _log?.Write(LogLevel.Debug, "Done enumerating USB devices.", LogOutputType.LogFile);
                    return;
                }
                catch (Exception exc)
                {
                    _log?.Error(exc, LogLevel.Error);
                    return;
                }
                finally
                {
                    // Always clears the scan flag, even after an exception. Without this, every
                    // later scan would be skipped.
                    _mutexSemaphore = false;
                }
            }
            _log?.Write(LogLevel.Debug, "Failed to acquire lock.", LogOutputType.LogFile);
        }

        /// <summary>
        /// Returns true and raises to the mutex if not held; otherwise, waits if block is true, or just returns.
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        private bool AcquireLockOrSkip(bool block)
        {
            // The first attempt is non-blocking. If the flag is free, it is taken atomically under
            // _mutexKey.
            bool isLocked = false;
            lock (_mutexKey)
            {
                if (!_mutexSemaphore)
                {
                    isLocked = true;
                    _mutexSemaphore = true;
                }
            }
            // Only one blocking caller may wait at a time. A second blocking request made while
            // one is waiting returns false just like a non-blocking one.
            if (block && !isLocked && _waiting == 0)
            {
                lock (_mutexKey)
                {
                    _waiting++;
                }
                while (!isLocked)
                {
                    lock (_mutexKey)
                    {
                        if (!_mutexSemaphore)
                        {
                            isLocked = true;
                            _mutexSemaphore = true;
                        }
                    }
                    if (!isLocked)
                    {
                        // Polls every 250 ms until the running scan clears the flag. There is no
                        // timeout.
                        Thread.Sleep(TimeSpan.FromMilliseconds(250));
                    }
                }
                lock (_mutexKey)
                {
                    _waiting--;
                }
            }
            return isLocked;
        }

        #endregion public static and semi-static methods

        #region private and internal methods


        private void ProcessFoundDevices(IEnumerable<DeviceEntry> items)
        {
            foreach (var item in items)
            {
                // Serials shorter than 4 characters are never reported. An id already in
                // _activeMeters is skipped so that Attached fires only once per presence.
                if (item.SerialNumber.Length >= 4 && 
                    !_activeMeters.ContainsKey(item.Id))
                {
                    _log?.Write(LogLevel.Debug, () => $"Detected USB device {item.DeviceId} {item.SerialNumber}.", LogOutputType.LogFile);
                    // The id came from AddDiscovered during this scan, so the entry is expected to
                    // exist.
                    var entry = _meterMgr.GetEntry(item.Id)!;
                    // update com port number in case the meter was connected to another port
                    entry.ComPortNumber = item.ComPortNum;

                    // add to the active list to track what is being reported to the app
                    _activeMeters.Add(item.Id, item.DeviceId);

                    Attached?.Invoke(this, new DeviceDetectionEventArgs()
                    {
                        Entry = entry,
                        AuthRequired = item.AuthRequired,
                        ConnectionType = ConnectionType,
                        Id = item.DeviceId,
                        MeterType = item.Type!,
                        SerialNumber = item.SerialNumber
                    });
                }
            }
        }
        /// <summary>
        /// Detects meters still in _activeMeters whose device ID was not marked since the previous
        /// scan finished.
        /// </summary>
        private void ProcessLostDevices()
        {
            // for is the meter that we are currently reporting, but we updated it at an older time than the 
            // current enumeration instance (e.g., not in the most current scan)
            foreach (var k in _activeMeters.Where(p => _lastActiveMarks[p.Value] < _lastScanTime).ToList())
            {
                var entry = _meterMgr.GetEntry(k.Key)!;
                _log?.Write(LogLevel.Debug, () => $"Detected USB device {entry.Type} {entry.SerialNumber}.", LogOutputType.LogFile);
                LostDevice(entry);
            }
        }

        /// <summary>
        /// The meter is removed from _activeMeters before Detached is raised. A handler that
        /// rescans can then re-add it.
        /// </summary>
        private void LostDevice(KnownMeterEntry entry)
        {
            String? id;
            // id stays null when the meter was not active, and Detached is still raised in that
            // case.
            _activeMeters.TryGetValue(entry.Id, out id);
            _activeMeters.Remove(entry.Id);

            Detached?.Invoke(this, new DeviceDetectionEventArgs()
            {
                Entry = entry,
                Id = id, 
                ConnectionType = ConnectionType,
                MeterType = entry.Type,
                SerialNumber = entry.SerialNumber!
            });
        }

        /// <summary>
        /// Determines if a BLE dongle has been added or removed
        /// </summary>
        private void CheckForBLEDongleChanges()
        {
            var bleState = BLETools.DetectBleDongle(BleStack.Any);
            // The message is sent only on the transition into Configured. The flag resets only on
            // Missing, and other states leave it unchanged.
            if (!_bleDongleFound && BleDetectionState.Configured == bleState)
            {
                _bleDongleFound = true;
                WeakReferenceMessenger.Default.Send(new MessagePayload("BleDongleDiscovered"));
            }
            else if (_bleDongleFound && bleState == BleDetectionState.Missing)
            {
                _bleDongleFound = false;
            }
        }

        /// <summary>
        /// Checks for a meter in DFU mode, sending its location
        /// if found
        /// </summary>
        private static void CheckForDFUDevices()
        {
            // Blocks the scan thread on the result. A TimeSpan.Zero timeout is passed so the
            // search does not wait for a device to appear.
            var found = Ioc.Default.GetService<ISpartanConnectedDeviceHelper>()!.SearchForDfuMeter(TimeSpan.Zero).Result;
            if (!String.IsNullOrEmpty(found))
            {
                WeakReferenceMessenger.Default.Send(new MessagePayload("DfuDevice", found));
            }
        }


        /// <summary>
        /// Drops everything from the first NUL and the last space-separated word, then joins the
        /// rest without spaces. For example, "831C 0001234" gives "831C" and "LxT SE\0\0" gives
        /// "LxT SE". An empty string gives an empty model.
        /// </summary>
        private static string GetModelFromProductString(string productString)
        {
            // seeing spaces in the serial number, 
            var model = String.Empty;
            var zeroIndex = productString.IndexOf('\0');
            if (zeroIndex >= 0)
            {
                productString = productString.Substring(0, zeroIndex);
            }
            productString = productString.Trim();
            var parts = productString.Split(' ');
            if (parts.Length > 0)
            {
                // With a single word, Take(0) yields an empty model.
                model = String.Join("", parts.Take(parts.Length - 1));
            }
            if (model == "LxT" && parts.Length > 1 && parts[1] == "SE")
            {
                model += " SE";
            }
            return model;
        }

        /// <summary>
        /// Processes the list of USB devices found by Management Classes 
        /// </summary>
        /// <returns></returns>
        private List<DeviceEntry> ProcessManagementObjects()
        {
            var meters = new List<DeviceEntry>();
            // LIKE only narrows by vendor. The PID checks below select the product.
            using (var searcher = new ManagementObjectSearcher(@"SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%" + LD_VID_STR + "%'"))
            {
                foreach (var utilityObject in searcher.Get())
                {
                    var deviceId = (string)utilityObject.GetPropertyValue("DeviceID");
                    var type = GetTypeFromDeviceId(deviceId);

                    if (deviceId.Contains(LD_VID_STR))
                    {
                        if (deviceId.Contains(PID_730_STR) ||
                            deviceId.Contains(PID_821_STR) ||
                            deviceId.Contains(PID_721_STR) ||
                            deviceId.Contains(PID_821SE_STR) ||
                            deviceId.Contains(PID_PRO_616_STR) ||
                            deviceId.Contains(PID_721SE_STR))
                        {

                            //if either of these are in the deviceId this is not the root node for the device
                            //that we can talk to
                            if (!deviceId.Contains("MI_"))
                            {
                                // The serial is the text after the last backslash of the device
                                // ID.
                                var sn = deviceId.Substring(deviceId.LastIndexOf('\\') + 1);

                                // unmarked 3 characters begin with letter for legacy site-specific devices
                                if (type == MeterType.M730)
                                {
                                    if (sn.FirstOrDefault() == 'A')
                                    {
                                        if (sn.Length >= 7)
                                        {
                                            type = MeterType.M730IS;
                                        }
                                        else
                                        {
                                            type = MeterType.MWD730;
                                        }
                                    }
                                    else if (sn.Length >= 6)
                                    {
                                        type = MeterType.M730IS;
                                    }
                                }

                                // assign an id to the meter
                                var id = _meterMgr.AddDiscovered(type, sn);
                                // Marked present even when it is not reported. A hidden meter
                                // therefore does not trigger a lost event.
                                UpdateLastActive(deviceId);
                                if (_meterMgr.ShouldReportNonFixedSite(type, sn))
                                {
                                    var info = new DeviceEntry()
                                    {
                                        Id = id,
                                        Type = type,
                                        SerialNumber = sn,
                                        DeviceId = deviceId,
                                        AuthRequired = false
                                    };
                                    meters.Add(info);
                                }
                            }
                        }

                    }
                    // Calibrators get no serial-shape reclassification and no MI_ filtering.
                    if (deviceId.Contains(LD_VID_STR))
                    {
                        if (deviceId.Contains(PID_CAL1150_STR) ||
                            deviceId.Contains(PID_CAL1200_STR) ||
                            deviceId.Contains(PID_CAL1250_STR))
                        {

                            var sn = deviceId.Substring(deviceId.LastIndexOf('\\') + 1);

                            // assign an id to the meter
                            var id = _meterMgr.AddDiscovered(type, sn);
                            UpdateLastActive(deviceId);
                            if (_meterMgr.ShouldReportNonFixedSite(type, sn))
                            {
                                var info = new DeviceEntry()
                                {
                                    Id = id,
                                    Type = type,
                                    SerialNumber = sn,
                                    DeviceId = deviceId,
                                    AuthRequired = false
                                };
                                meters.Add(info);
                            }
                        }
                    }
                    // The object is disposed inside the loop so that WMI handles are released per
                    // item.
                    utilityObject.Dispose();
                }
            }
            return meters;
        }

        /// <summary>
        /// Registry fallback. It pairs serial numbers and models from meter keys with COM ports
        /// from interface keys through ParentIdPrefix. Only meters whose port currently exists are
        /// returned. Any registry or parse error yields whatever was collected so far.
        /// </summary>
        public List<DeviceEntry> EnumerateAvailableMeters() 
        {
            var meters = new List<DeviceEntry>();
            try
            {
                var duplicates = new Dictionary<string, string>();
                var idToSn = new Dictionary<string, string>();
                var idToModel = new Dictionary<string, string>();
                var portToId = new Dictionary<string, string>();
                var comPorts = SerialPort.GetPortNames();
                var reg = Registry.LocalMachine;
                using (var usb = reg.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                {
                    var ldSubKeys = usb.GetSubKeyNames().Where(k => k.Contains(LD_VID_STR));
                    foreach (var ldSubKeyName in ldSubKeys)
                    {
                        using (var subKey = usb.OpenSubKey(ldSubKeyName))
                        {

                            // com port registration
                            if (ldSubKeyName.Contains("&MI_"))
                            {

                                // assign an id to the port
                                try
                                {
                                    ProcessPortRegistration(portToId, subKey);
                                }
                                // when multiple device ids are using the same port
                                // which happens when a meter is unplugged from one
                                // port then connects to another, without removing 
                                // the old registration
                                catch (DuplicatePortAssignmentException ex)
                                {
                                    // Add throws if the same device id reports two conflicting
                                    // ports. The outer catch then ends the whole walk.
                                    duplicates.Add(ex.Id!, ex.ComPort!);
                                }
                            }
                            // meter registration
                            else
                            {
                                ProcessMeterRegistration(idToSn, idToModel, ldSubKeyName, subKey);
                            }

                        }
                    }
                }

                // there were more than one devices with the same id in the registry; just
                // decide which one should get discarded. these are devices that have 
                // become temporarily disassociated with their com port, the record should
                // be updated upon the next reading, if they were previously known (not fixed site)
                // the value is the com port they were associated with, so we need to
                // discard the version on that com port and all of its associated values
                foreach (var kvp in portToId)
                {
                    // A port involved in a duplicate assignment is skipped entirely.
                    if (duplicates.ContainsValue(kvp.Key))
                    {
                        var deviceId = kvp.Value;
                        var sn = idToSn[deviceId];
                        var model = idToModel[deviceId];
                        continue;
                    }
                    // com port is currently active
                    else if (comPorts.Contains(kvp.Key))
                    {
                        var deviceId = portToId[kvp.Key];
                        if (idToModel.TryGetValue(deviceId, out var model))
                        {
                            var type = model.GetMeterTypeFromModel();
                            // it's an LD device without a registered serial number
                            // either it's preregistered in the report entry store,
                            // or it's an unknown meter and will be discovered later
                            if (type.IsSupported() && idToSn.TryGetValue(deviceId, out var sn))
                            {                                
                                // check if we know about this meter because we got a
                                // port rename event where the meter had been previously
                                // connected. if we don't know this meter, it may be a
                                // legacy site connected to the device, which can't be
                                // processed until we know the meter id (memorykey)
                                var id = _meterMgr.AddDiscovered(type, sn);
                                UpdateLastActive(deviceId);
                                meters.Add(new DeviceEntry()
                                {
                                    ComPortNum = int.Parse(kvp.Key[3..]), 
                                    DeviceId = deviceId,
                                    SerialNumber = sn,
                                    Type = type,
                                    Id = id
                                });
                            }
                        }
                    }
                }    
            }
            catch
            { } // misc issues finding and parsing registry data


            return meters;
        }

        /// <summary>
        /// Maps each port name to the device id, which is the instance name up to its last '&amp;'.
        /// For example, "X&amp;Y&amp;Z" gives "X&amp;Y". A port name seen twice throws
        /// DuplicatePortAssignmentException and leaves the remaining instances of this key unread.
        /// </summary>
        private static void ProcessPortRegistration(Dictionary<string, string> portToId, RegistryKey? subKey)
        {
            var ports = subKey!.GetSubKeyNames();
            foreach (var port in ports)
            {
                using (var portKey = subKey.OpenSubKey(port))
                using (var paramKey = portKey!.OpenSubKey("Device Parameters"))
                {
                    if (paramKey != null)
                    {
                        var portName = paramKey.GetValue("PortName")?.ToString();
                        if (portName != null)
                        {
                            var deviceId = port.Substring(0, port.LastIndexOf("&"));
                            if (portToId.ContainsKey(portName))
                            {
                                throw new DuplicatePortAssignmentException()
                                {
                                    ComPort = portName,
                                    Id = deviceId
                                };
                            }
                            portToId.Add(portName, deviceId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records serial and model under the ParentIdPrefix, which is the value port registrations
        /// are keyed by. A repeated prefix makes Add throw, which ends the registry walk.
        /// </summary>
        private static void ProcessMeterRegistration(Dictionary<string, string> idToSn, Dictionary<string, string> idToModel, string subKeyName, RegistryKey? subKey)
        {
            var devices = subKey!.GetSubKeyNames();
            foreach (var device in devices)
            {
                using (var deviceKey = subKey.OpenSubKey(device))
                {
                    if (deviceKey != null)
                    {
                        var deviceId = deviceKey.GetValue("ParentIdPrefix")?.ToString();
                        if (deviceId != null)
                        {
                            // serial number associated with device id (with min of 3 sn chars)
                            idToSn.Add(deviceId, device);
                            idToModel.Add(deviceId, KeyToModel(subKeyName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the PID from the key name, so "...PID_0730..." gives "730". A missing or unknown
        /// PID gives "Unknown".
        /// </summary>
        private static string KeyToModel(string key)
        {
            var model = "Unknown";
            var match = s_extractPid.Match(key);
            if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, null, out int pid))
            {
                model = PidToModel(pid);
            }
            return model;
        }
        private static string PidToModel(int pid)
        {
            var model = pid switch
            {
                PID_730 => "730",
                PID_721 => "721",
                PID_721SE => "721SE",
                PID_821 => "821",
                PID_821SE => "821SE",
                PID_1150 => "CAL1150",
                PID_1200 => "CAL1200",
                PID_1250 => "CAL1250",
                _ =>"Unknown"
            };
            return model;
        }

        /// <summary>
        /// The first matching PID wins. Anything unmatched, including 730, stays M730 so that
        /// ProcessManagementObjects can classify it by serial shape.
        /// </summary>
        private MeterType GetTypeFromDeviceId(string deviceId)
        {
            // default 730
            var type = MeterType.M730;

            if (deviceId.Contains(PID_821SE_STR))
            {
                type = MeterType.M821SE;
            }
            else if (deviceId.Contains(PID_821_STR))
            {
                type = MeterType.M821;
            }
            else if (deviceId.Contains(PID_721SE_STR))
            {
                type = MeterType.M721SE;
            }
            else if (deviceId.Contains(PID_721_STR))
            {
                type = MeterType.M721;
            }
            else if (deviceId.Contains(PID_PRO_616_STR))
            {
                type = MeterType.Pro616;
            }
            else if (deviceId.Contains(PID_CAL1150_STR))
            {
                type = MeterType.MCAL1150;
            }
            else if (deviceId.Contains(PID_CAL1200_STR))
            {
                type = MeterType.MCAL1200;
            }
            else if (deviceId.Contains(PID_CAL1250_STR))
            {
                type = MeterType.MCAL1250;
            }

            return type;
        }

        /// <summary>
        /// Processes the list of SDevices found by LibUsbDotNet 
        /// </summary>
        /// <returns></returns>
        private List<DeviceEntry> ProcessLibUsbDevices()
        {
            var meters = new List<DeviceEntry>();
            try
            {
                // Only devices with the vendor's VID are considered, and only the PIDs in
                // IsKnownDevicePid are opened.
                var ldDevices = WinUsbRegistry.DeviceList.Where(d => d.Vid == LD_VID);
                foreach (WinUsbRegistry deviceReg in ldDevices)
                {

                    try
                    {
                        if (IsKnownDevicePid(deviceReg.Pid))
                        {
                            //we do not really need the library for this
                            //Might not be bad to provide all to the open
                            //but right now we can just get the info we need
                            string deviceId = deviceReg.DeviceID;
                            // Presence is marked before opening. A device that cannot be opened or
                            // identified still stays reported.
                            UpdateLastActive(deviceId);
                            var usbDevice = deviceReg.Device;
                            if (usbDevice != null && usbDevice.Open())
                            {
                                // NULs are removed because the descriptor string may be padded
                                // with them.
                                var meterSerial = usbDevice.Info.SerialString.Trim().Replace("\0", "");
                                var meterType = GetModelFromProductString(usbDevice.Info.ProductString).GetMeterTypeFromModel();

                                if (meterType != MeterType.Unknown && meterType != MeterType.Unknown && !String.IsNullOrEmpty(meterSerial))
                                {
                                    // assign an id to the meter
                                    var id = _meterMgr.AddDiscovered(meterType, meterSerial);
                                    if (_meterMgr.ShouldReportNonFixedSite(meterType, meterSerial))
                                    {
                                        var info = new DeviceEntry()
                                        {
                                            Id = id,
                                            Type = meterType,
                                            SerialNumber = meterSerial,
                                            DeviceId = deviceReg.DeviceID,
                                            AuthRequired = (deviceReg.Pid == PID_831C_SECURE)
                                        };
                                        meters.Add(info);
                                    }
                                }

                            }
                            if (usbDevice != null)
                            {
                                usbDevice.Close();
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to get info : " + ex.Message);
                        try
                        {
                            // This is a best-effort close after a failure. Any error from the
                            // close is ignored.
                            deviceReg.Device.Close();
                        }
                        catch
                        {

                        }
                    }

            
                }

                //this will close all the devices
                //this might cause a problem
                LibUsbDotNet.UsbDevice.Exit();


            }
            catch (Exception exc)
            {
                _log?.Error(exc, LogLevel.Error);
            }

            return meters;
        }

        /// <summary>
        /// Inserts or overwrites the timestamp, in milliseconds since SlmConstants.Epoch.
        /// </summary>
        private void UpdateLastActive(string deviceId)
        {
            // remember the last time that the device was observed in USB; this is used to determine
            // what devices are no longer connected by the Enumerate routine
            if (!_lastActiveMarks.ContainsKey(deviceId))
                _lastActiveMarks.Add(deviceId, (DateTime.Now - SlmConstants.Epoch).TotalMilliseconds);
            else
                _lastActiveMarks[deviceId] = (DateTime.Now - SlmConstants.Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// PIDs opened through LibUsb. The other models are found through WMI or the registry.
        /// </summary>
        private static bool IsKnownDevicePid(int Pid)
        {
            return Pid == PID_831 ||
                   Pid == PID_831C_SECURE ||
                   Pid == PID_HVM ||
                   Pid == PID_730 ||
                   Pid == PID_821;
        }


        #endregion private and internal methods

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this._meterMgr.Hidden -= this.MeterMgr_Hidden;
                    this._meterMgr.Unhidden -= this.MeterMgr_Unhidden;
                    this._meterMgr.Forgotten -= MeterMgr_Forgotten;
                }


                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
        [Serializable()]
        public class DuplicatePortAssignmentException : Exception
        {
            public string? ComPort { get; set; }
            public string? Id { get; internal set; }
        }
    }
}
