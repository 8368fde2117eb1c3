/*
 * Describes the meter's user-preference record as one flat struct with sequential layout, so its
 * fields can be marshalled as a fixed block of bytes. Each setting is a set_* wrapper that holds a
 * value plus two ints, teds and flags. Plain enum, int, uint and float settings take 12 bytes
 * each, while arrays and strings are held inline at the sizes their MarshalAs attributes fix. Byte
 * offsets follow only from declaration order and those sizes. Adding, removing or reordering a
 * field therefore shifts every later setting.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Sequential layout keeps declaration order, so with 12-byte wrappers LockCal sits at offset
    /// 0, LockTask at 12, LockMode at 24 and LockCombination at 36.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct UserPreferences_t : ISupportByteArrayConversion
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
        /// <summary>
        /// The 22 fixed-size settings above take 12 bytes each, so this first spectrum wrapper
        /// starts at offset 264. Each set_FloatArray11 then takes 56 bytes: 12 floats plus teds and
        /// flags.
        /// </summary>
        public set_FloatArray11 FullOctaveReferenceSpectra1;
        public set_FloatArray11 FullOctaveReferenceSpectra2;
        public set_FloatArray11 FullOctaveReferenceSpectra3;
        public set_FloatArray11 FullOctaveReferenceSpectra4;
        /// <summary>
        /// Each set_FloatArray13 holds 36 floats inline and takes 152 bytes, so these four wrappers
        /// together span 608 bytes.
        /// </summary>
        public set_FloatArray13 ThirdOctaveReferenceSpectra1;
        public set_FloatArray13 ThirdOctaveReferenceSpectra2;
        public set_FloatArray13 ThirdOctaveReferenceSpectra3;
        public set_FloatArray13 ThirdOctaveReferenceSpectra4;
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
        /// <summary>
        /// Each set_String reserves a fixed 255-character buffer and takes 264 bytes with teds,
        /// flags and alignment. A longer value is cut short rather than moving later fields.
        /// </summary>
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
        public set_Enum UnitsSystem;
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
        /// <summary>
        /// set_Float keeps its value as a 4-byte float, so it still takes the same 12 bytes as the
        /// int-based settings around it.
        /// </summary>
        public set_Float ExtShutoffVolts;
        public set_Int AnyLevelItem3;
        public set_Int AnyLevelItem4;

        /// <summary>
        /// Marshalling writes exactly 3 set_Enum entries inline here, so the array must hold at
        /// least 3 elements before the struct is marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public set_Enum[] SMSOutType;

        /// <summary>
        /// Three inline set_String buffers take 3 × 264 = 792 bytes, and this array must likewise
        /// hold at least 3 elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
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
        /// Four inline set_String entries; the array must hold at least 4 elements before
        /// marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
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
        public set_Enum FftHorizontalUnits;
        public set_Enum FftYAxisScale;
        public set_Enum Rv50LowPowerEnable;
        public set_UnsignedInt Rv50EnaTime;
        public set_UnsignedInt Rv50EnaDuration;
        public set_UnsignedInt Rv50EnaAlertTimeout;
        public set_UnsignedInt SchedulingEnable;
        public set_Enum FftUserXducerUnits;

        // Desktop used some of the above to store alternate values that would later be Marshalled back.  Therefore we need to add
        // a few bytes to get the struct to match size on the meter.
        private int PADDING;
    }
}
