/*
 * Flag bits, period codes, record layouts and option enums for time-history and preference data.
 * TimeHistory is a uint bit set, the same width as the uint flag field of TimeHistory_t.
 * TimeHistory_t has an explicit layout that overlays two pairs of fields, so one 16-byte record
 * holds either an action and a record number or a duration and a level. UserPreferences_t chains
 * set_ wrappers in a fixed order, with strings and a few arrays marshaled inline.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    using System;
    using System.Runtime.InteropServices;

    [Flags]
    public enum TimeHistory : uint
    {
        /// <summary>
        /// Marker1 through Marker10 take bits 0 to 9, which together make 0x3FF.
        /// </summary>
        Marker1 = 1,
        Marker2 = 2,
        Marker3 = 4,
        Marker4 = 8,
        Marker5 = 0x10,
        Marker6 = 0x20,
        Marker7 = 0x40,
        Marker8 = 0x80,
        Marker9 = 0x100,
        Marker10 = 0x200u,
        Overload = 0x400u,
        ObaOverload = 0x800u,
        Exceeded = 0x1000u,
        T2Ready = 0x2000u,
        /// <summary>
        /// Partial shares bit 0x2000 with T2Ready, so a test for either one is true whenever that
        /// bit is set, and the two cannot be told apart.
        /// </summary>
        Partial = 0x2000u,
        Sr = 0x4000u,
        BackErase = 0x8000u,
        Manual = 0x10000u,
        /// <summary>
        /// Uses bit 31, the highest bit of the uint base type.
        /// </summary>
        SessionLog = 0x80000000u,
        /// <summary>
        /// 0x183FF = 0x3FF (Marker1 to Marker10) + 0x8000 (BackErase) + 0x10000 (Manual). Overload,
        /// ObaOverload, Exceeded, T2Ready, Sr and SessionLog fall outside it, so flag &amp;
        /// MarkerMask keeps only those twelve bits.
        /// </summary>
        MarkerMask = 0x183FFu
    }

    /// <summary>
    /// Values are implicit ordinals. P20ms is 0 and P24h is 20, then P2500us, P5ms and P10ms take
    /// 21 to 23, so a larger value does not mean a longer period. Inserting a member would renumber
    /// every later one.
    /// </summary>
    public enum TimeHistoryPeriod
    {
        P20ms,
        P50ms,
        P100ms,
        P200ms,
        P500ms,
        P1s,
        P2s,
        P5s,
        P10s,
        P15s,
        P20s,
        P30s,
        P1m,
        P2m,
        P5m,
        P10m,
        P15m,
        P20m,
        P30m,
        P1h,
        P24h,
        P2500us,
        P5ms,
        P10ms
    }

    [Serializable, StructLayout(LayoutKind.Explicit)]
    public struct TimeHistory_t
    {
        [FieldOffset(0)]
        public uint flag;
        [FieldOffset(4)]
        public uint timestamp;
        /// <summary>
        /// action and duration share bytes 8 to 11, so writing one overwrites the other. Reading
        /// the float reinterprets the bits: an action of 0x3F800000 reads as a duration of 1.0.
        /// </summary>
        [FieldOffset(8)]
        public uint action;
        [FieldOffset(8)]
        public float duration;
        /// <summary>
        /// record and level share bytes 12 to 15 in the same way; the struct itself does not record
        /// which of the two was written.
        /// </summary>
        [FieldOffset(0xC)]
        public int record;
        [FieldOffset(0xC)]
        public float level;
    }

    public enum TriggerMethod
    {
        Level,
        Dynamic
    }

    [Serializable]
    public struct Twa_t
    {
        public float level;
        public float time;
        /// <summary>
        /// Private, yet still part of the sequential layout, so it keeps its slot between time and
        /// count when the struct is marshaled.
        /// </summary>
        private int p_twa;
        public int count;
        public ulong dosefract;
        public ulong dose;
    }

    public enum UnitConversion
    {
        SI,
        English
    }

    /// <summary>
    /// None is 0, so a default-initialized UnitType reads as None.
    /// </summary>
    public enum UnitType
    {
        None,
        Wind,
        Temp,
        Humidity,
        Barometer,
        RainAccum,
        RainRate,
        HailAccum,
        HailRate,
        Altitude
    }

    public enum UsbMode
    {
        No,
        Auto
    }

    /// <summary>
    /// Declaration order is the marshaled order. Each set_String adds a fixed 255-character inline
    /// buffer, so reordering, inserting or removing a field moves every setting after it.
    /// </summary>
    [Serializable]
    public struct UserPreferences_t
    {
        public set_Enum LockCal;
        public set_Enum LockTask;
        public set_Enum LockMode;
        public set_UnsignedInt LockCombination;
        public set_Enum DateFormat;
        public set_Enum AutoSyncDateTime;
        public set_Enum DecimalFormat;
        public set_Enum AutoStoreMode;
        public set_Enum ResetPrompt;
        public set_Enum Language;
        public set_Enum PowerAutoSleep;
        public set_Enum PowerAutoOff;
        public set_Enum BackLight;
        public set_Enum BackLightTimer;
        public set_Enum BatteryType;
        public set_Enum Outputs;
        public set_Int DisplayContrast;
        public set_Enum VoiceCompression;
        public set_Enum OverwriteOldestFiles;
        public set_Enum TaktMetricEnable;
        public set_Enum CompressDataFiles;
        public set_Enum USBStorage;
        public LD.SLM.set_FloatArray11 FullOctaveReferenceSpectra1;
        public LD.SLM.set_FloatArray11 FullOctaveReferenceSpectra2;
        public LD.SLM.set_FloatArray11 FullOctaveReferenceSpectra3;
        public LD.SLM.set_FloatArray11 FullOctaveReferenceSpectra4;
        public LD.SLM.set_FloatArray13 ThirdOctaveReferenceSpectra1;
        public LD.SLM.set_FloatArray13 ThirdOctaveReferenceSpectra2;
        public LD.SLM.set_FloatArray13 ThirdOctaveReferenceSpectra3;
        public LD.SLM.set_FloatArray13 ThirdOctaveReferenceSpectra4;
        public set_Int StartupTab;
        public set_UnsignedInt DisplayOptions1;
        public set_UnsignedInt DisplayOptions2;
        public set_UnsignedInt DisplayOptions3;
        public set_UnsignedInt DisplayOptions4;
        public set_UnsignedInt DisplayOptions5;
        public set_UnsignedInt DisplayOptions6;
        public set_UnsignedInt DisplayOptions7;
        public set_UnsignedInt DisplayOptions8;
        public set_Int GraphBottom;
        public set_Int GraphHeight;
        public set_Int OBAGraphBottom;
        public set_Int OBAGraphHeight;
        public set_Int AnyLevelItem1;
        public set_Int AnyLevelItem2;
        public set_String ModemPhoneNumber;
        public set_String ModemPassword;
        public set_Int ModemMonitorNumber;
        public set_String ModemInitializationString;
        public set_Enum ModemOnOff;
        public set_Int ModemDialOutSetting;
        public set_Enum WirelessModemOnOff;
        public set_String EdgeApn;
        public set_String EdgeApnUsername;
        public set_String EdgeApnPassword;
        public set_String EdgePassword;
        public set_Int EdgeMonitorNumber;
        public set_Enum Units;
        public set_Enum GPSMode;
        public set_Enum RICorrection;
        public set_Enum USBPORTOnOff;
        public set_Int TimezoneCorrectionHours;
        public set_Int TimezoneCorrectionMinutes;
        public set_Int LogicIn;
        public set_Int LogicOut;
        public set_String FullOctaveReferenceSpectra1Name;
        public set_String FullOctaveReferenceSpectra2Name;
        public set_String FullOctaveReferenceSpectra3Name;
        public set_String FullOctaveReferenceSpectra4Name;
        public set_String ThirdOctaveReferenceSpectra1Name;
        public set_String ThirdOctaveReferenceSpectra2Name;
        public set_String ThirdOctaveReferenceSpectra3Name;
        public set_String ThirdOctaveReferenceSpectra4Name;
        public set_Enum RS232OnOff;
        public set_Int BaudRateSetting;
        public set_Int FlowControl;
        public set_Float ExtShutoffVolts;
        public set_Int AnyLevelItem3;
        public set_Int AnyLevelItem4;
        /// <summary>
        /// SMSOutType and SMSOutNumber are inline arrays of three entries each, and must have that
        /// length to match the layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
        public set_Enum[] SMSOutType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
        public set_String[] SMSOutNumber;
        public set_UnsignedInt OptionsMask;
        public set_Enum BluetoothOnOff;
        public set_Enum FFT_CursorType;
        public set_Int FFT_NumHarmonics;
        public set_Int FFT_GraphBottom;
        public set_Int FFT_GraphHeight;
        public set_Enum IntEtWatchdog;
        public set_Enum PRM2103Heater;
        public set_String NetworkPassword;
        public set_UnsignedInt DisplayBrightness;
        public set_Enum BatteryChargeOnOff;
        public set_String TimeZone;
        public set_Enum DisplayColorScheme;
        /// <summary>
        /// Four inline entries, each a fixed-size set_String.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
        public set_String[] NtpServers;
        public set_Enum SftpServiceType;
        public set_String SftpHost;
        public set_String SftpPath;
        public set_String SftpUserName;
        public set_String SftpPwdEncrypted;
        public set_Enum SftpPushControl;
        public set_Enum SftpMoveCopy;
        public set_Enum SftpEmailControl;
        public set_UnsignedInt EmailAlertControl;
    }

    public enum VsqConvert
    {
        None,
        VsqAsdB
    }

    public enum WeatherEnable
    {
        None,
        WeatherInt,
        Vaisala
    }

    public enum Weighting
    {
        Ws,
        Fa,
        Fb,
        Fc,
        Wh,
        Wm,
        Wb,
        Wc,
        Wd,
        We,
        Wg,
        Wj,
        Wk
    }

    /// <summary>
    /// Byte-backed; the values 0, 1 and 2 follow the order of the a, c and z detector fields in slm
    /// and slm2.
    /// </summary>
    public enum WeightingNdx : byte
    {
        A = 0,
        C = 1,
        Z = 2
    }

    public enum WindDirection
    {
        Compass,
        Degrees,
        Percent,
        Volts
    }
}
