// Stand-in for Plugin.BLE, which no registry here serves: there is no Bluetooth adapter here, so the state
// stays Unavailable, scanning finds no device, nothing is ever advertised and connecting opens nothing.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new NoBluetoothLE();
    }

    class NoBluetoothLE : IBluetoothLE
    {
        public BluetoothState State => BluetoothState.Unavailable;
        public bool IsAvailable => false;
        public bool IsOn => false;
        public IAdapter Adapter { get; } = new NoAdapter();
        public event EventHandler<BluetoothStateChangedArgs>? StateChanged { add { } remove { } }
    }

    class NoAdapter : IAdapter
    {
        public bool IsScanning { get; private set; }
        public ScanMode ScanMode { get; set; }
        public int ScanTimeout { get; set; } = 10000;
        public IReadOnlyList<IDevice> ConnectedDevices { get; } = Array.Empty<IDevice>();
        public event EventHandler<DeviceEventArgs>? DeviceAdvertised { add { } remove { } }
        public event EventHandler<DeviceEventArgs>? DeviceDiscovered { add { } remove { } }
        public event EventHandler? ScanTimeoutElapsed { add { } remove { } }

        /// <summary>
        /// This only waits ScanTimeout milliseconds, returning quietly if cancelled, and never
        /// raises ScanTimeoutElapsed, which the package raises when its timeout runs out.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Func<IDevice, bool>? deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            IsScanning = true;
            try { await Task.Delay(ScanTimeout, cancellationToken); }
            catch (TaskCanceledException) { }
            finally { IsScanning = false; }
        }

        /// <summary>
        /// Unlike the package, stopping does not cancel a running StartScanningForDevicesAsync:
        /// that call keeps waiting out its timeout even though IsScanning already reads false.
        /// </summary>
        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            return Task.CompletedTask;
        }

        // No adapter opens a link: the device handed in is used as it is.
        public Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task DisconnectDeviceAsync(IDevice device) => Task.CompletedTask;
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connecting, Connected, Limited }

    public enum ScanMode { Passive, LowPower, Balanced, LowLatency }

    public enum AdvertisementRecordType { Flags = 0x01, CompleteLocalName = 0x09, ManufacturerSpecificData = 0xFF }

    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }

        public Guid DeviceId { get; }
        public string DeviceName { get; }
    }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; }
        public byte[] Data { get; }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        bool IsAvailable { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        bool IsScanning { get; }
        ScanMode ScanMode { get; set; }
        int ScanTimeout { get; set; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        event EventHandler<DeviceEventArgs> DeviceAdvertised;
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        Task StartScanningForDevicesAsync(Func<IDevice, bool>? deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task StartUpdatesAsync(CancellationToken cancellationToken = default);
        Task StopUpdatesAsync(CancellationToken cancellationToken = default);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        DeviceState State { get; }
        IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public BluetoothState OldState { get; }
        public BluetoothState NewState { get; }
    }

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice? Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) => Characteristic = characteristic;

        public ICharacteristic Characteristic { get; }
    }
}
