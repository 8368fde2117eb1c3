/*
 * Tag numbers in blocks that share a high 16-bit word. Firmware through SysConstants are 0x20000
 * plus 0 to 22. FirmwareString through UseCache run from 0x20A01 to 0x20A06. Connect through
 * ConnectWait are 0x30001 to 0x30006. SetProgress and UnsetProgress are 0x40001 and 0x40002.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum CommandTag
{
    Unknown = 0,
    Firmware = 131072,
    Model = 131073,
    SerialNumber = 131074,
    Revision = 131075,
    RunRecords = 131076,
    FreeMemory = 131077,
    BatteryInfo = 131078,
    Status = 131079,
    GetOptions = 131080,
    SetOptions = 131081,
    StatusFormat = 131082,
    PreampType = 131083,
    CalCheckStatus = 131084,
    GetOptionMask = 131085,
    SetOptionMask = 131086,
    Silicon = 131087,
    NumSettings = 131088,
    ConnectWaitAvailable = 131089,
    InstrumentIndex = 131090,
    ModemConnected = 131091,
    LastBytesRead = 131092,
    StatusEx = 131093,
    SysConstants = 131094,
    FirmwareString = 133633,
    SbcConnected = 133634,
    SbcFirmware = 133635,
    IsInBootMode = 133636,
    PreampMetrics = 133637,
    UseCache = 133638,
    Connect = 196609,
    Disconnect = 196610,
    LoadSector = 196611,
    ConnectBootloader = 196612,
    SetInterfaceInUse = 196613,
    ConnectWait = 196614,
    SetProgress = 262145,
    UnsetProgress = 262146
}
