namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Offline is 0, so a default value of this enum means not connected.
/// </summary>
public enum ConnectionType
{
    Offline = 0,
    Direct = 1,
    USB = 2,
    TCPIP = 3,
    UDP = 4,
    Serial = 5,
    Analog = 6,
    BLE = 7,
    DFU = 8
}
