/*
 * The adapter's advertisement event drives discovery. Each advertisement in the meter format
 * updates one BLEAdvertisedDevice and a last-seen time per adapter device id. One for a device
 * with no connection yet registers the meter with the KnownMeterManager and may create its
 * BLEConnection. StartMonitoring and RefreshScanning start scans through TryStartScanning, and
 * StartMonitoring also starts a loop that drops stale connections every five seconds. The
 * advertisement handler and that loop share the three dictionaries and touch them only under the
 * lock on _found.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using LogType = BrireTo.SDK.LorvaDex.Core.LogType;

namespace DrariTec.BLE;

/// <summary>
/// Finds meters that advertise over Bluetooth LE, as the desktop's BLE detector does: a meter's
/// advertisement registers it in the known meter list (as the model it advertises, by serial
/// number) and, unless hidden, reports a BLEConnection for it; later advertisements refresh its
/// panel info. A meter not heard for LostTimeout, and not open, is reported lost.
/// </summary>
public class MobileBLEMonitor : IMonitor
{
    public static TimeSpan LostTimeout { get; set; } = TimeSpan.FromSeconds(30);

    protected readonly KnownMeterManager _deviceManager;
    /// <summary>
    /// All three are keyed by the adapter's device id, and _found holds only meters that were
    /// reported.
    /// </summary>
    private readonly Dictionary<Guid, BLEAdvertisedDevice> _advertised = new();
    private readonly Dictionary<Guid, DateTime> _lastSeen = new();
    private readonly Dictionary<Guid, BLEConnection> _found = new();
    private CancellationTokenSource _scanCts;
    /// <summary>
    /// Gates scanning and ends LostLoop; StopMonitoring and Dispose clear it.
    /// </summary>
    private bool _running;

    public MobileBLEMonitor(KnownMeterManager deviceManager)
    {
        _deviceManager = deviceManager;
        // Attached for the monitor's whole lifetime, whether or not a scan runs; Dispose detaches
        // it.
        Adapter.DeviceAdvertised += Adapter_DeviceAdvertised;
    }

    public IAdapter Adapter => CrossBluetoothLE.Current.Adapter;

    public event EventHandler<ConnectionEventArgs> DeviceFound;
    public event AsyncEventHandler<ConnectionEventArgs> DeviceLost;

    public ConnectionType ConnectionType => ConnectionType.BLE;
    public LogType Logging => LogType.BleComm;

    public virtual bool HasBluetoothPermission() => true;

    /// <summary>
    /// Android finds no BLE device while location is switched off; only that case answers false.
    /// </summary>
    public async Task<bool> IsLocationEnabled()
    {
        try
        {
            await Geolocation.Default.GetLastKnownLocationAsync();
            return true;
        }
        catch (FeatureNotEnabledException)
        {
            // Only this exception says location is off; any other failure counts as enabled.
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }

    public async Task<bool> StartMonitoring()
    {
        _running = true;
        await TryStartScanning();
        // Runs in the background and ends at its first check after _running is cleared.
        LostLoop().SafeFireAndForget();
        return true;
    }

    public async Task StopMonitoring()
    {
        _running = false;
        _scanCts?.Cancel();
        await Adapter.StopScanningForDevicesAsync();
    }

    public void RefreshScanning()
    {
        TryStartScanning(true).SafeFireAndForget();
    }

    /// <summary>
    /// Scans until stopped; refresh restarts a scan that is running.
    /// </summary>
    protected virtual async Task TryStartScanning(bool refresh = false)
    {
        // Does nothing while stopped, without permission or with Bluetooth off; a later
        // RefreshScanning call tries again.
        if (!_running || !HasBluetoothPermission() || CrossBluetoothLE.Current.State != BluetoothState.On)
            return;
        if (Adapter.IsScanning)
        {
            if (!refresh)
                return;
            _scanCts?.Cancel();
            await Adapter.StopScanningForDevicesAsync();
        }
        _scanCts = new CancellationTokenSource();
        Adapter.ScanMode = ScanMode.LowLatency;
        // With no practical timeout and duplicates allowed, one scan keeps delivering repeated
        // advertisements, which keep _lastSeen and the panel info fresh.
        Adapter.ScanTimeout = int.MaxValue;
        Adapter.StartScanningForDevicesAsync(allowDuplicatesKey: true, cancellationToken: _scanCts.Token).SafeFireAndForget();
    }

    public async Task ScheduleTrigger(Func<ILDConnection, Task> handler)
    {
        List<BLEConnection> found;
        // Taking a snapshot lets the handlers run outside the lock, so they do not block the
        // advertisement handler.
        lock (_found)
            found = _found.Values.ToList();
        await Task.WhenAll(found.Select(connection => handler(connection)));
    }

    private void Adapter_DeviceAdvertised(object sender, DeviceEventArgs e)
    {
        // Only the first manufacturer-specific record is examined, and a throwaway LDBleAdvData
        // serves just to test its format.
        var record = e.Device?.AdvertisementRecords?.FirstOrDefault(r => r.Type == AdvertisementRecordType.ManufacturerSpecificData);
        // Only an advertisement in the meters' format is taken.
        if (record == null || !new LDBleAdvData().Update(record.Data))
            return;

        BLEAdvertisedDevice device;
        BLEConnection connection;
        lock (_found)
        {
            if (_advertised.TryGetValue(e.Device.Id, out device))
                device.Update(e.Device, record, e.Device.Rssi);
            else
                _advertised[e.Device.Id] = device = new BLEAdvertisedDevice(e.Device, record);
            _lastSeen[e.Device.Id] = DateTime.Now;
            _found.TryGetValue(e.Device.Id, out connection);
        }
        // A meter already reported only gets its panel info refreshed.
        if (connection != null)
        {
            connection.UpdateAdvertisement(device);
            return;
        }

        var serialNumber = device.AdvertiseInfo.SerialNumber;
        if (string.IsNullOrEmpty(serialNumber))
            return;
        var type = device.AdvertiseInfo.GetMeterType();
        // A meter an earlier version listed as a plain Bluetooth meter takes the model it advertises.
        var listed = _deviceManager.GetNonFixedSite(MeterType.Bluetooth, serialNumber);
        var id = listed != null ? _deviceManager.Resolve(listed.Id, type, serialNumber) : _deviceManager.AddDiscovered(type, serialNumber);
        // A hidden meter gets no connection, so each later advertisement passes through this
        // registration again.
        if (!_deviceManager.ShouldReportNonFixedSite(type, serialNumber))
            return;
        connection = new BLEConnection(device, id);
        // Stored before DeviceFound fires, so the meter's next advertisement only refreshes it.
        lock (_found)
            _found[e.Device.Id] = connection;
        DeviceFound?.Invoke(this, new ConnectionEventArgs(connection, ConnectionState.Found));
    }

    private async Task LostLoop()
    {
        while (_running)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            List<BLEConnection> lost = new();
            lock (_found)
            {
                foreach (var kv in _found.ToList())
                {
                    // An open connection is kept however long the meter is silent. With
                    // LostTimeout at 30 s, a closed one goes at the first check after 30 s of
                    // silence, so within about 35 s.
                    if (!kv.Value.IsOpen && DateTime.Now - _lastSeen[kv.Key] > LostTimeout)
                    {
                        _found.Remove(kv.Key);
                        _advertised.Remove(kv.Key);
                        lost.Add(kv.Value);
                    }
                }
            }
            foreach (var connection in lost)
            {
                // Handlers are awaited one lost connection at a time, outside the lock.
                if (DeviceLost != null)
                    await DeviceLost(this, new ConnectionEventArgs(connection, ConnectionState.Lost));
            }
        }
    }

    public void Dispose()
    {
        // The adapter's scan stop is not awaited here.
        _running = false;
        _scanCts?.Cancel();
        Adapter.DeviceAdvertised -= Adapter_DeviceAdvertised;
    }
}
