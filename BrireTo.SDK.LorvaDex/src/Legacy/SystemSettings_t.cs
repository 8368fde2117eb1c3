/*
 * Lays out a system settings record for marshaling, field by field in declaration order, mostly as
 * set_ wrapper values. Each ByValArray field sits inline with a fixed count, 5 for the calibrator
 * and microphone arrays and 3 for UserString, so changing a count or the field order moves every
 * later field. SystemPreferencesFile_t places two ints before a UserPreferences_t and this record.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    //// incompatible with D831C.  total size is 300 instead of 276.
    //// This matches the list of properties in the 831C ExportSettings.
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemSettings_t : LorvaDex.Interface.ISupportByteArrayConversion
    {
        public FirwareVersion_t version;
        public set_UnsignedInt DateTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public set_Float[] CalibratorLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public set_Float[] CalibratorFrequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public set_String[] CalibratorInfo;
        public set_Enum CertRemind;
        public set_Enum CertInterval;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public set_String[] UserString;							// from HCI_CFG_USER_STRING
        public set_Int ActiveCalibratorIndex;// used to do what calslot did.
        /// <summary>
        /// Though private, it still takes a 4-byte slot between ActiveCalibratorIndex and
        /// MicrophoneSensitivity, so removing it shifts every field after it.
        /// </summary>
        private int tag_max; // not used in PulseLib, LDxml
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public set_Float[] MicrophoneSensitivity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public set_Float[] MicrophoneNoiseFloor;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public set_String[] MicrophoneInfo;
        public set_Float StdEALevel;
        public set_Enum StaticIPEnable;
        public set_IPAddr StaticIP;
        public set_IPAddr SubnetMask;
        public set_IPAddr GatewayIP;
        public set_IPAddr NameServerIP;
        public set_String SmtpEndpoint;
        public set_String SmtpUsername;
        public set_UnsignedInt SmtpOptions;
        public set_Enum SecurityEnable;
        public set_UnsignedInt SecurityTimeout;
        public set_Enum XducerEnable;
        public set_Enum XducerUnits;
        public set_ByteString XducerUnitsCustom;
        public set_Float XducerSensitivity;

        /// <summary>
        /// These four are plain floats, 16 bytes in all, rather than set_ wrappers.
        /// </summary>
        public float VoltageCalibration;
        public float RangeCalibration;
        public float ObaLowRangeCalibration;
        public float GainCalibration;

    }

    [Serializable]
    public struct SystemPreferencesFile_t
    {
        /// <summary>
        /// Both ints come before UserProps and SysProps in the layout.
        /// </summary>
        public int userPropSiz;
        public int sysPropSize;
        public UserPreferences_t UserProps;
        public SystemSettings_t SysProps;
    }
}
