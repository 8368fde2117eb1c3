/*
 * Status items numbered 0 to 21 by explicit values with no gaps, and None as 0, the default of an
 * unset field.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum StatusItem
    {
        None = 0,
        Model = 1,
        SerialNumber = 2,
        FirmwareVersion = 3,
        SbcVersion = 4,
        BattPower = 5,
        UsbPower = 6,
        ExtPower = 7,
        FreeMemory = 8,
        TotalMemory = 9,
        DataRecords = 10,
        MeterTime = 11,
        ComputerTime = 12,
        PreampModel = 13,
        PreampSerial = 14,
        PreampFirmware = 15,
        PreampDewpoint = 16,
        PreampHumidity = 17,
        PreampTemperature = 18,
        PreampHeater = 19,
        PreampMetrics = 20,
        PreampCommError = 21,
    }
}
