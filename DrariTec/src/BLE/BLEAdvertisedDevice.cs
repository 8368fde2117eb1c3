/*
 * Wraps a scanned Bluetooth LE device together with the parsed contents of its latest
 * advertisement. The constructor stores the device and runs Update with the device's own signal
 * strength. Later Update calls can swap in a newer device object and re-parse a fresh record into
 * a new LDBleAdvData, whose text ToString returns.
 */
using System;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using BrireTo.SDK.LorvaDex.Utilities;

namespace DrariTec.BLE;

public class BLEAdvertisedDevice
{
    public int LastUpdated { get; set; }

    public IDevice Device { get; private set; }
    public Guid Id
    {
        get
        {
            // Guid.Empty is returned while no device is attached.
            Guid result = new Guid();
            if (Device != null)
                result = Device.Id;
            return result;
        }
    }

    public bool IsConnected
    {
        get
        {
            return Device.State == Plugin.BLE.Abstractions.DeviceState.Connected;
        }
    }

    public string Name
    {
        get
        {
            return Device.Name;
        }
    }

    public LDBleAdvData AdvertiseInfo { get; private set; }

    bool _showinfo;
    public bool ShowInfo
    {
        get
        {
            return _showinfo;
        }
        set
        {
            _showinfo = value;
        }
    }

    public BLEAdvertisedDevice(IDevice device, AdvertisementRecord record)
    {
        Device = device;
        // Holds only the seconds field of the clock (0–59), not a full timestamp.
        LastUpdated = DateTime.Now.Second;
        Update(device, record, Device.Rssi);
    }

    public void Update(IDevice? newDevice = null, AdvertisementRecord? record = null, int new_rssi = 0)
    {
        if (newDevice != null)
        {
            Device = newDevice;
        }

        if (record != null)
        {
            // A new object is built for every record, so nothing from an earlier advertisement
            // survives. Address comes only from the newDevice argument and becomes empty when only
            // a record is passed.
            AdvertiseInfo = new LDBleAdvData();
            AdvertiseInfo.Update(record.Data);

            if (newDevice != null)
            {
                AdvertiseInfo.Address = newDevice.Id.ToString();
            }
            else
            {
                AdvertiseInfo.Address = "";
            }
            AdvertiseInfo.Rssi = new_rssi;
        }

    }

    public override string ToString()
    {
        return AdvertiseInfo.ToString();
    }
}
