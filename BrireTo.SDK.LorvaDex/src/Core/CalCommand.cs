/*
 * Numeric command codes, each member fixing the number for one calibrator setting or query. The
 * numbers are not contiguous, with gaps such as 13, 23 and 27, so no code can be found by counting
 * members.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum CalCommand
    {
        Model           = 1,
        Serial          = 2, 
        FwVer           = 3, 
        HwVer           = 4, 
        BattVolt        = 5, 
        Freq            = 6, 
        Level           = 7,
        Sensor          = 8,
        HumidityTemp    = 9,
        Humidity        = 10,
        PressureTemp    = 11,
        Pressure        = 12,
        ModelIndex      = 14,
        Guid            = 15,
        BumpLevel       = 16,
        SensorQuery     = 17,
        DriveLevel      = 18,
        Stability       = 19,
        PowerMode       = 20,
        ChargeState     = 21,
        RmsCount        = 22,
        MfrDate         = 24,
        CalDate         = 25,
        CertDate        = 26,
        CertLab         = 28,
        /// <summary>
        /// The DriveLevel, RmsTarget and CertLevel groups each use the order of CalFreqLevel: 1 kHz
        /// 114, 1 kHz 94, 250 Hz 114, 250 Hz 94. Each group is numbered consecutively.
        /// </summary>
        DriveLevel1K114 = 31,
        DriveLevel1K94  = 32,
        DriveLevel250Hz114 = 33,
        DriveLevel250Hz94 = 34,
        RmsTarget1K114  = 35,
        RmsTarget1K94   = 36,
        RmsTarget250Hz114 = 37,
        RmsTarget250Hz94 = 38,
        RefTemp         = 44,
        RefHumidity     = 45,
        RefPressure     = 46,
        CertLevel1K114  = 48, 
        CertLevel1K94   = 49,
        CertLevel250Hz114  = 50,
        CertLevel250Hz94  = 51,
        SecureMode      = 52,
        TempDisplay     = 212,
        FactoryReset    = 2319,
        Bootloader      = 2320
    }
}
