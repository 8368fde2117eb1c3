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
    DFU = 8,
    /// <summary>
    /// The members below follow on from DFU; no value for them is stated elsewhere.
    /// </summary>
    Dirty = 9,
    IntEt = 10,
    USBMassStorage = 11,
    WiFi = 12,
    WiFiClassic = 13,
    /// <summary>
    /// UI and LD connections are the only ones that may use secure transport; LD always speaks
    /// http.
    /// </summary>
    UI = 14,
    LD = 15,
    HttpProxy = 16,
    /// <summary>
    /// Not yet known (a default connection parameter), as against Offline.
    /// </summary>
    eUndefined = -1,
    /// <summary>
    /// Further links the meter view models name; no value stated, so they follow on.
    /// </summary>
    Both = 17,
    Modem = 18,
    Telnet = 19,
    AirLink = 20, // a cellular-modem link the G4 status poll names; no file states its value
    /// <summary>
    /// A meter reached through the cloud (020's setup manager: admin pages, no pre-4.0 pages), and
    /// the slower links G4's status poll reads every second tick; no file states their values.
    /// </summary>
    Cloud = 21,
    NaiSmart = 22,
    Battery = 23,
    GigB = 24
}
