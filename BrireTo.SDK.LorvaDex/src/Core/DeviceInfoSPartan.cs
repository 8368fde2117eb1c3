/*
 * Defines three versions of a device-information record for marshalling, and conversions between
 * them that copy values by matching field names. The shorter V1 record holds serial number, model,
 * hardware and firmware versions and sensitivity. The other two records add manufacturer, firmware
 * date and options, and the main record also adds a sequence id. Each conversion boxes both
 * values, walks the public fields of V1, and reads and writes each one through reflection, so
 * fields outside V1 keep their default values.
 */
using System;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Device information 
    /// </summary>
    [Serializable]
    public unsafe struct DeviceInfoSpartan_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Each ByValTStr string is marshalled inline as a fixed character buffer of SizeConst
        /// characters, terminator included, so longer values are cut off.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string HWVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string FWVersion;

        public float Sensitivity;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Manufacturer;

        public UInt32 FWDate;

        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 8)]
        public UInt32[] Options;

        public UInt32 SequenceId;

        /// <summary>
        /// Conversion is implicit because no data is lost: the five V1 values are copied into a new
        /// record, and Manufacturer, FWDate, Options and SequenceId stay null or zero.
        /// </summary>
        public static implicit operator DeviceInfoSpartan_t(DeviceInfoSpartanV1_t v)
        {
            // Both values are boxed so that FieldInfo.SetValue changes the boxed copy that is
            // returned, not a temporary copy of the struct.
            var a = (object)v;
            var b = (object)new DeviceInfoSpartan_t();

            var adt = typeof(DeviceInfoSpartanV1_t);
            var bdt = typeof(DeviceInfoSpartan_t);

            foreach (var fi in adt.GetFields())
            {
                bdt.GetField(fi.Name).SetValue(b, fi.GetValue(a));
            }

            return (DeviceInfoSpartan_t)b;
        }
    }

    /// <summary>
    /// Device information 
    /// </summary>
    [Serializable]
    public unsafe struct DeviceInfoSpartanV2_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string HWVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string FWVersion;

        public float Sensitivity;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Manufacturer;

        public UInt32 FWDate;

        /// <summary>
        /// Options is an inline fixed buffer here rather than a marshalled array; the V1 copy never
        /// sets it, so it stays all zero after conversion.
        /// </summary>
        public fixed UInt32 Options[8];

        public static explicit operator DeviceInfoSpartanV2_t(DeviceInfoSpartanV1_t v)
        {
            var a = (object)v;
            var b = (object)new DeviceInfoSpartanV2_t();

            var adt = typeof(DeviceInfoSpartanV1_t);
            var bdt = typeof(DeviceInfoSpartanV2_t);

            foreach (var fi in adt.GetFields())
            {
                bdt.GetField(fi.Name).SetValue(b, fi.GetValue(a));
            }

            return (DeviceInfoSpartanV2_t)b;
        }
    }

    /// <summary>
    /// Device information 
    /// </summary>
    [Serializable]
    public unsafe struct DeviceInfoSpartanV1_t : ISupportByteArrayConversion
    {
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string SerialNumber;

        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Model;

        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string HWVersion;

        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string FWVersion;

        public float Sensitivity;

        /// <summary>
        /// Only the V1 fields are read from the wider record, so Manufacturer, FWDate, Options and
        /// SequenceId are dropped.
        /// </summary>
        public static explicit operator DeviceInfoSpartanV1_t(DeviceInfoSpartan_t v)
        {
            var a = (object)v;
            var b = (object)new DeviceInfoSpartanV1_t();

            // The field list comes from V1 while values are read from the boxed source by the
            // same-named field of DeviceInfoSpartan_t.
            var adt = typeof(DeviceInfoSpartanV1_t);
            var bdt = typeof(DeviceInfoSpartan_t);

            foreach (var fi in adt.GetFields())
            {
                var afi = bdt.GetField(fi.Name);
                fi.SetValue(b, afi.GetValue(a));
            }

            return (DeviceInfoSpartanV1_t)b;
        }

    }
}
