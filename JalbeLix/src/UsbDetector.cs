/*
 * Detects attached USB meters by querying Windows management (WMI) for entries carrying the vendor
 * ID and by walking the WinUSB device list, then merging both results into one inventory. Each
 * scan raises Attached for meter ids not yet active and Detached for active ones whose device id
 * was not seen since the previous scan. Scans run through EnumerateCurrentDevices only while
 * Active is set, and a lock-guarded flag keeps two scans from running at once. Start, Refresh,
 * Include and the KnownMeterManager Hidden, Unhidden and Forgotten events all trigger scans. Each
 * scan also probes for a DFU meter and a BLE dongle and reports them through Messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SelmeVex.VelmeRa.Services;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

namespace JalbeLix
{
    public class UsbDetector : IUsbDetector
    {
        private const UInt16 LD_VID = 0x1533;
        private const UInt16 PID_831 = 0x0100;
        private const UInt16 PID_831C_SECURE = 0x0101;
        private const UInt16 PID_HVM = 0x0200;
        private const UInt16 PID_730 = 0x0300;
        /// <summary>
        /// Text forms of the IDs are built in the static constructor so they can be matched against
        /// Windows device-ID strings.
        /// </summary>
        private readonly static String LD_VID_STR;
        private readonly static String PID_730_STR;
        private readonly static String PID_HVM_STR;
        private readonly static String PID_831_STR;
        private readonly static String PID_831C_SECURE_STR;
        private readonly static Guid DFU_GUID;

        private Object _mutexKey = new Object();
        private Boolean _mutexSemaphore;
        /// <summary>
        /// Meter id to device id for every meter that has been reported through Attached and not
        /// yet through Detached; it is what prevents duplicate Attached events.
        /// </summary>
        private Dictionary<Int32, String> _activeMeters = new Dictionary<int, string>();
        private KnownMeterManager _meterMgr = new KnownMeterManager();
        private Boolean _bleDongleFound;
        private Dictionary<string, JObject> _extendedProperties = new Dictionary<string, JObject>();
        /// <summary>
        /// Count of callers blocked in AcquireLockOrSkip; while it is nonzero, further blocking
        /// callers skip instead of also waiting.
        /// </summary>
        private Int32 _waiting;
        /// <summary>
        /// Device id to the time it was last seen, in milliseconds since LDConstants.Epoch;
        /// ProcessLostDevices compares these against _lastScanTime.
        /// </summary>
        private Dictionary<String, Double> _lastActiveMarks = new Dictionary<string, double>();
        private Double _lastScanTime;

        /// <summary>
        /// "X4" gives four uppercase hex digits, so 0x1533 becomes "VID_1533" and 0x0100 becomes
        /// "PID_0100", the same shape used inside Windows device IDs.
        /// </summary>
        static UsbDetector()
        {
            LD_VID_STR = "VID_" + LD_VID.ToString("X4");
            PID_730_STR = "PID_" + PID_730.ToString("X4");
            PID_HVM_STR = "PID_" + PID_HVM.ToString("X4");
            PID_831_STR = "PID_" + PID_831.ToString("X4");
            PID_831C_SECURE_STR = "PID_" + PID_831C_SECURE.ToString("X4");
            DFU_GUID = new Guid("{3FE809AB-FB91-4CB5-A643-69670D52366E}");
        }

        public event EventHandler<DeviceDetectionEventArgs> Attached;
        public event EventHandler<DeviceDetectionEventArgs> Detached;

        public ConnectionType ConnectionType
        {
            get { return ConnectionType.USB; }
        }
        /// <summary>
        /// Accepts the four PIDs that ProcessLibUsbDevices will open; other devices with the vendor
        /// ID are ignored there.
        /// </summary>
        private static Boolean IsKnownDevicePid(Int32 Pid)
        {
            return Pid == PID_831 ||
                    Pid == PID_831C_SECURE ||
                    Pid == PID_HVM ||
                    Pid == PID_730;
        }

        public UsbDetector(KnownMeterManager meterMgr)
        {
            _meterMgr = meterMgr;
            // These handlers only call back into this class, so Dispose must detach them to stop
            // the manager from keeping this detector alive.
            _meterMgr.Hidden += MeterMgr_Hidden;
            _meterMgr.Unhidden += MeterMgr_Unhidden;
            _meterMgr.Forgotten += MeterMgr_Forgotten;
        }

        private void MeterMgr_Forgotten(object sender, KnownMeterEntry e)
        {
            // Only an active meter is detached; the rescan that follows lets a device that is
            // still plugged in be discovered and reported again.
            if (_activeMeters.ContainsKey(e.Id))
            {
                LostDevice(e);
                EnumerateCurrentDevices();
            }
        }

        private void MeterMgr_Unhidden(object sender, KnownMeterEntry e)
        {
            EnumerateCurrentDevices();
        }

        private void MeterMgr_Hidden(object sender, KnownMeterEntry e)
        {
            if (_activeMeters.ContainsKey(e.Id))
            {
                // Hiding raises Detached without a rescan; MeterMgr_Unhidden rescans so a hidden
                // meter that is still present can be reported again.
                LostDevice(e);
            }
        }

        public void Initialize()
        {
        }
        public Boolean Active { get; set; }

        public void Start()
        {
            Active = true;
            EnumerateCurrentDevices();
        }

        public void Stop()
        {
            Active = false;
        }

        /// <summary>
        /// Removing the id makes the next scan treat a present device as new, so Attached is raised
        /// for it again.
        /// </summary>
        public void Include(Int32 id)
        {
            _activeMeters.Remove(id);
            EnumerateCurrentDevices();
        }

        /// <summary>
        /// Manual event to update the list of current devices.
        /// </summary>
        public void Refresh()
        {
            EnumerateCurrentDevices();
        }

        /// <summary>
        /// Enumerate the list of currently known devices.  By default it does not
        /// wait for mutual exclusion.
        /// </summary>
        /// <param name="block"></param>
        public void EnumerateCurrentDevices(Boolean block = false)
        {
            // With block false a scan already in progress makes this call return at once without
            // scanning; with block true it may wait, see AcquireLockOrSkip.
            if (Active && AcquireLockOrSkip(block))
            {
                try
                {
                    List<DeviceEntry> inventory = new List<DeviceEntry>();
                    // This should give the inventory with serial number.  
                    var dme = ProcessManagementObjets();
                    // This gives 'empty' device info.  Use this to find
                    // 831 and 831C firmware 5.xx.   
                    var usbe = ProcessLibUsbDevices();
                    // WMI entries come first, so when both sources report the same id,
                    // ProcessFoundDevices uses the WMI entry and skips the other.
                    inventory.AddRange(dme);
                    inventory.AddRange(usbe);
                    ProcessFoundDevices(inventory);
                    // Runs before _lastScanTime is updated, so it compares the marks against the
                    // previous scan's time: a device whose mark was not refreshed during this scan
                    // is older than that time and is detached.
                    ProcessLostDevices();
                    CheckForDFUDevices();
                    CheckForBLEDongleChanges();
                    _lastScanTime = (DateTime.Now - LDConstants.Epoch).TotalMilliseconds;
                }
                finally
                {
                    // Releasing in finally keeps one failing scan from blocking all later scans.
                    _mutexSemaphore = false;
                }
            }
        }

        /// <summary>
        /// Makes a non-blocking attempt first. If that fails, block is true and no one else is
        /// waiting, it polls every 250 ms until the flag is free. A second blocking caller that
        /// arrives while one is already waiting returns false and skips.
        /// </summary>
        private Boolean AcquireLockOrSkip(Boolean block)
        {
            Boolean result = false;
            lock (_mutexKey)
            {
                if(!_mutexSemaphore)
                {
                    result = true;
                    _mutexSemaphore = true;
                }
            }
            if (block && !result && _waiting == 0)
            {
                lock (_mutexKey)
                {
                    _waiting++;
                }
                while(!result)
                {
                    lock(_mutexKey)
                    {
                        if(!_mutexSemaphore)
                        {
                            result = true;
                            _mutexSemaphore = true;
                        }
                    }
                    if(!result)
                    {
                        // Sleep for waiting.
                        Thread.Sleep(TimeSpan.FromMilliseconds(250));
                    }
                }
                lock (_mutexKey)
                {
                    _waiting--;
                }
            }
            return result;
        }

        private void ProcessFoundDevices(IEnumerable<DeviceEntry> items)
        {
            foreach(var item in items)
            {
                // Entries with serial numbers shorter than four characters are never attached.
                if(item.SerialNumber.Length < 4)
                {
                    continue;
                }
                // An id that is already active is skipped, so Attached fires once per id until
                // LostDevice or Include removes it.
                if (!_activeMeters.ContainsKey(item.Id))
                {
                    var entry = _meterMgr.GetEntry(item.Id);
                    _activeMeters.Add(item.Id, item.DeviceId);

                    Attached?.Invoke(this, new DeviceDetectionEventArgs()
                    {
                        Entry = entry,
                        AuthRequired = item.AuthRequired,
                        ConnectionType = ConnectionType.ToString(),
                        Id = item.DeviceId,
                        MeterType = item.Type,
                        SerialNumber = item.SerialNumber
                    });
                }
            }
        }

        private void ProcessLostDevices()
        {
            // Selects active meters whose device id was last marked before the previous scan
            // completed.
            List<KeyValuePair<int, String>> items = _activeMeters.Where((KeyValuePair<int, string> p) => _lastActiveMarks[p.Value] < _lastScanTime).ToList();
            foreach (var item in items)
            {
                var entry = _meterMgr.GetEntry(item.Key);

                LostDevice(entry);
            }
        }

        private void LostDevice(KnownMeterEntry entry)
        {
            // TryGetValue leaves dId null when the id is not active, and Detached is still raised
            // with that null Id.
            _activeMeters.TryGetValue(entry.Id, out string dId);
            _activeMeters.Remove(entry.Id);
            Detached?.Invoke(this, new DeviceDetectionEventArgs()
            {
                Entry = entry,
                Id = dId,
                ConnectionType = ConnectionType.ToString(),
                MeterType = entry.Type,
                SerialNumber = entry.SerialNumber,

            });
        }

        private void CheckForBLEDongleChanges()
        {
            BleDetectionState state = BLETools.DetectBleDongle();
            // The message is sent only on the transition to Authorized. The flag resets only on
            // Unknown, so other states neither resend nor clear it.
            if(!_bleDongleFound &&  state == BleDetectionState.Authorized)
            {
                _bleDongleFound = true;
                Messenger.Default.Send(new MessagePayload("BleDongleDiscovered"));
                return;
            }
            if (_bleDongleFound && state == BleDetectionState.Unknown)
            {
                _bleDongleFound = false;
            }
            return;
        }

        private static void CheckForDFUDevices()
        {
            // Result blocks the scanning thread until the search task finishes; a non-empty id is
            // posted on every scan in which a DFU meter is found.
            string dfuId = DfuSwitchboard.SearchForDfuMeter(TimeSpan.Zero).Result;
            if(!String.IsNullOrEmpty(dfuId))
            {
                Messenger.Default.Send(new MessagePayload("DfuDevice", dfuId));
            }
        }
        
        /// <summary>
        /// Returns every space-separated word except the last, joined with no separator. For
        /// example "Model 831\0xx" is cut to "Model 831" and becomes "Model". A single word or an
        /// empty string gives "". "LxT SE" would give "LxT", so the check below restores it to "LxT
        /// SE".
        /// </summary>
        private static String GetModelFromProductString(string productString)
        {
            String result = String.Empty;
            // Truncate at the first seen \0
            var n = productString.IndexOf('\0');
            if(n >= 0)
            {
                productString = productString.Substring(0, n);
            }
            productString = productString.Trim();
            var parts = productString.Split(' ');
            if (parts.Length >= 1)
            {
                result = String.Join("", parts.Take(parts.Length - 1));
            }
            if(result == "LxT" && parts.Length > 1)
            {
                if (parts[1] == "SE")
                {
                    result += " SE";
                }
            }
            return result;
        }

        private List<DeviceEntry> ProcessManagementObjets()
        {
            List<DeviceEntry> serialNos = new List<DeviceEntry>();
            // The query filters by vendor ID only; PID filtering happens in the loop.
            using (var searcher = new ManagementObjectSearcher("SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%" + LD_VID_STR + "%'"))
            {
                foreach (var device in searcher.Get())
                {
                    String str = (String)device.GetPropertyValue("DeviceID");
                    MeterType mt = MeterType.Unknown;
                    
                    if (str.Contains(LD_VID_STR))
                    {
                        if (str.Contains(PID_730_STR))
                        {
                            // The serial number is being reported as two parts, so we need to extract the correct one.
                            if (!str.Contains("MI_"))
                            {
                                String sn = str.Substring(str.LastIndexOf('\\') + 1);
                                mt = MeterType._730;
                                var id = _meterMgr.AddDiscovered(mt, sn);
                                // The mark is refreshed even when ShouldReportNonFixedSite rejects
                                // the device, so a meter that is already active is not treated as
                                // lost.
                                UpdateLastActive(str);
                                if (_meterMgr.ShouldReportNonFixedSite(mt, sn))
                                {
                                    serialNos.Add(new DeviceEntry() { Id = id, Type = mt, SerialNumber = sn, DeviceId = str });
                                }
                            }
                        }
                    }
                    device.Dispose();
                }
            }
            return serialNos;
        }
        /// <summary>
        /// One discovered device from either source; Id is the KnownMeterManager id and DeviceId is
        /// the string used as the key in _lastActiveMarks.
        /// </summary>
        private struct DeviceEntry
        {
            public Int32 Id;
            public MeterType Type;
            public String SerialNumber;
            public String DeviceId;
            public Boolean AuthRequired;
        }

        private List<DeviceEntry> ProcessLibUsbDevices()
        {
            // There are three types of anonymous devices that could be attached.
            // 831 | 0x1533-0x0100, 831C | 0x1533-0x0100, HVM | 0x1533-0x0200
            List<DeviceEntry> devices = new List<DeviceEntry>();
            // find all 831C / 831 / HVM devices
            foreach (WinUsbRegistry d in WinUsbRegistry.DeviceList.Where(d => d.Vid == LD_VID))
            {
                try
                {
                    if (IsKnownDevicePid(d.Pid))
                    {
                        String deviceId = d.DeviceID;
                        // The device is marked as seen before it is opened, so a device that fails
                        // to open or has an unknown type still keeps its active entry alive.
                        UpdateLastActive(deviceId);
                        // open the device to get product string
                        UsbDevice usbDevice = d.Device;
                        if (usbDevice != null && usbDevice.Open())
                        {
                            // The serial string is trimmed and has NUL characters removed; an
                            // empty result means the device is not added to the inventory.
                            String serialNo = usbDevice.Info.SerialString.Trim().Replace("\0", "");
                            var type = TaldeFen.GetMeterTypeFromModel(GetModelFromProductString(usbDevice.Info.ProductString));

                            if ((type != MeterType.Unknown) && (type != MeterType.Detecting))
                            {
                                if (!String.IsNullOrEmpty(serialNo))
                                {
                                    var id = _meterMgr.AddDiscovered(type, serialNo);
                                    if (_meterMgr.ShouldReportNonFixedSite(type, serialNo))
                                    {
                                        // Only the secure 831C PID requires authentication.
                                        devices.Add(new DeviceEntry() { Id = id, Type = type, SerialNumber = serialNo, DeviceId = d.DeviceID, AuthRequired = d.Pid == PID_831C_SECURE });
                                    }
                                }
                            }
                        }
                        // The device is closed even when Open failed or its type was rejected.
                        if (usbDevice != null)
                        {
                            usbDevice.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one device is logged and the loop moves on to the next device.
                    Console.WriteLine("Failed to get info : " + ex.Message);
                    try
                    {
                        d.Device.Close();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            // Releases LibUsbDotNet resources once after all devices have been visited.
            UsbDevice.Exit();
            return devices;
        }

        private void UpdateLastActive(String deviceId)
        {
            if (!_lastActiveMarks.ContainsKey(deviceId))
            {
                // Timestamps use the same epoch and unit as _lastScanTime so the two can be
                // compared directly.
                _lastActiveMarks.Add(deviceId, (DateTime.Now - LDConstants.Epoch).TotalMilliseconds);
            }
            else
            {
                _lastActiveMarks[deviceId] = (DateTime.Now - LDConstants.Epoch).TotalMilliseconds;
            }
        }

        #region IDisposable Support
        private Boolean disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only unsubscribes from the meter manager; the disposedValue flag makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _meterMgr.Hidden -= MeterMgr_Hidden;
                    _meterMgr.Unhidden -= MeterMgr_Unhidden;
                    _meterMgr.Forgotten -= MeterMgr_Forgotten;
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
