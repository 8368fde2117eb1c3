/*
 * Lists the payload kinds a Spartan upgrade can carry, each with a fixed integer value.
 */
namespace BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade
{
    public enum SpartanFirmwarePayloadKind
    {
        ExtFlash = 0,
        BleApp = 1,
        Bmd360Ble = 2,
        FirmwareInstallDate = 3,
    }
}
