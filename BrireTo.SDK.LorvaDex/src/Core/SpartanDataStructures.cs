/*
 * Declares fixed-layout records for a tagged block file and for meter settings: file and block
 * headers and footers, manifest entries, OBA and overall measurement data, and system settings in
 * three layouts. MarshalAs sizes pin strings and arrays to fixed inline lengths, so each struct
 * maps onto a fixed byte layout. Conversion operators move data between older and newer layouts by
 * copying same-named public fields through reflection. Fields with no counterpart are dropped or
 * left at their default. EnumAlternateAttribute carries an alternate enum value per firmware
 * version, together with the meter types and UI visibility it applies to.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Serializable]
    public struct FileInfoHeaderSpartan_t : ISupportByteArrayConversion
    {
#pragma warning disable 649
		/// <summary>
		/// When marshaled, name occupies a fixed 16-character inline buffer. ByValTStr keeps room
		/// for a terminator, so at most 15 characters survive.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string name;
        public int tag;
		public int ver;
        public int size;
        public int crc;

        public override string ToString()
        {
           // Used for display only. The tag is shifted by 730000000 before the cast to
           // FileTagSpartan, and a result with no matching member prints as its plain number.
           return $"Name: {name}, {(FileTagSpartan)(tag - 730000000)} - version: {ver}, size: {size}, crc: {crc}";
        }
    }

    [Serializable]
	public struct BlockHeaderSpartan_t : ISupportByteArrayConversion
	{
		public int starttag;
		public int ver;
		public int length;

        public override string ToString()
        {
            // Uses the same shift as the file header before casting starttag. ver and length are
            // printed as stored.
            return $"{(FileTagSpartan)(starttag - 730000000)} - version:{ver}, length: {length}";
        }
    }
	
	[Serializable]
	public struct BlockFooterSpartan_t : ISupportByteArrayConversion
	{
		public int crc;
		public int endtag;

        public override string ToString()
        {
            return $"{(FileTagSpartan)(endtag + 730000000)} - crc:{crc}";
        }
    }

    [Serializable]
    public struct ManifestEntrySpartan_t : ISupportByteArrayConversion
    {
        public int tag;
        public int startOffset;
        public int length;
        public int number;

        public override string ToString()
        {
            // The manifest tag is cast to FileTagSpartan with no shift, then printed with its
            // start offset and byte length.
            return $"{(FileTagSpartan)tag} -@{startOffset} {length} bytes";
        }        
    }

    [Serializable]
    public struct ObaDataSpartan_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Marshaled inline as exactly nine DetectorTs_t elements, one per band.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public DetectorTs_t[] oba;

        /// <summary>
        /// Keeps only entries 0 to 8 of the source. v.oba must be non-null and hold at least nine
        /// entries, or the loop throws.
        /// </summary>
        public static explicit operator ObaDataSpartan_t(ObaData48Bins_t v)
        {
            ObaDataSpartan_t temp; temp = new ObaDataSpartan_t();
            temp.oba = new DetectorTs_t[9];
            for (int i = 0; i < 9; i++)
            {
                temp.oba[i] = v.oba[i];
            }
            return temp;
        }

        /// <summary>
        /// Widens to the 48-bin layout: the nine bands fill bins 0 to 8 and the rest stay default.
        /// </summary>
        public static implicit operator ObaData48Bins_t(ObaDataSpartan_t v)
        {
            var temp = new ObaData48Bins_t { oba = new DetectorTs_t[SpartanConstants.NumObaAllBins] };
            // A null source array leaves every bin at its default instead of throwing. Math.Min
            // caps the copy: a nine-element source copies nine entries, and a longer one copies
            // only as many as the target holds.
            if (v.oba != null)
            {
                Array.Copy(v.oba, temp.oba, Math.Min(v.oba.Length, temp.oba.Length));
            }
            return temp;
        }
    }

    [Serializable]
    public struct OverallDataSpartan_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// detectors and twa are marshaled inline at three and four elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DetectorTs_t[] detectors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Twa_t[] twa;
        public uint overallFlags;
        public uint startTime; // IEEE 1588 time
        public uint stopTime; // IEEE 1588 time
        public uint overallCount;
        /// <summary>
        /// pauseCount, numThEntries, numMeasHistEntries and preampType have no v1 counterpart, so
        /// they stay zero after a conversion from OverallDataSpartanv1_t.
        /// </summary>
        public uint pauseCount;
        public uint overallMotionCount;
        public uint overallBumpCount;
        public uint overloadCount;
        public uint overloadDuration;
        public uint startBattRunTimeEst;  //Minutes.
        public uint stopBattRunTimeEst;  // Minutes.
        public uint numThEntries; // Number of T or Th data structures written. If 0 then no T/TH data. If N then each is an instance of T or TH. If J&K were enabled, then Th's appear first - followed by K table entries
        public uint numMeasHistEntries; // Number of MeasHist enteries in the file.
        public PreampType preampType;

        /// <summary>
        /// Copies each public field of v1 into this struct by name. The target is boxed into newObj
        /// first because FieldInfo.SetValue on an unboxed struct would change only a temporary
        /// copy; unboxing at the end returns the filled instance. Array fields are copied as
        /// references, so the result shares v1's detectors and twa arrays. Every v1 field name
        /// exists here, which GetField needs, because a missing name returns null.
        /// </summary>
        public static implicit operator OverallDataSpartan_t(OverallDataSpartanv1_t v)
        {
            object orgObj, newObj;
            Type orgType, newType;
            OverallDataSpartan_t tmp = new OverallDataSpartan_t();
            orgObj = v;
            newObj = tmp;
            orgType = typeof(OverallDataSpartanv1_t);
            newType = typeof(OverallDataSpartan_t);

            foreach (FieldInfo info in orgType.GetFields())
            {
                newType.GetField(info.Name).SetValue(newObj, info.GetValue(orgObj));
            }
            return (OverallDataSpartan_t)newObj;
        }
    }

    [Serializable]
    public struct OverallDataSpartanv1_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DetectorTs_t[] detectors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Twa_t[] twa;
        public uint overallFlags;
        public uint startTime; // IEEE 1588 time
        public uint stopTime; // IEEE 1588 time
        public uint overallCount;
        public uint overallMotionCount;
        public uint overallBumpCount;
        public uint overloadCount;
        public uint overloadDuration;
        public uint startBattRunTimeEst;  //Minutes.
        public uint stopBattRunTimeEst;  // Minutes.

        /// <summary>
        /// Iterates the v1 fields, so fields found only in the newer struct are dropped. Here
        /// orgType is the v1 target type and newType is the source type, the reverse of the
        /// implicit operator. Each v1 field on the boxed newObj is set from the same-named field of
        /// the boxed v.
        /// </summary>
        public static explicit operator OverallDataSpartanv1_t(OverallDataSpartan_t v)
        {
            object orgObj, newObj;
            Type orgType, newType;
            OverallDataSpartanv1_t tmp = new OverallDataSpartanv1_t();
            orgObj = v;
            newObj = tmp;
            orgType = typeof(OverallDataSpartanv1_t);
            newType = typeof(OverallDataSpartan_t);

            foreach (FieldInfo info in orgType.GetFields())
            {
                var newInfo = newType.GetField(info.Name);
                info.SetValue(newObj, newInfo.GetValue(orgObj));
            }
            return (OverallDataSpartanv1_t)newObj;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] //can apply this attribute to fields multiple times
    public class EnumAlternateAttribute : Attribute
    {
        public int Value;
        public MeterType[] MeterTypes;
        public bool Visible = true; //if the enum value is a deprecated one, this can be set to false so it is not visible in UI
        public string Version = "0.0"; //takes multiple enum values for a field but we can narrow it down using this to the specific firmware version

        /// <summary>
        /// Omitting meterTypes or passing null selects the three defaults M730, M730IS and MWD730.
        /// Because the parameter is params, a call that lists no meter types passes an empty array,
        /// which also takes this default.
        /// </summary>
        public EnumAlternateAttribute(string version = "0.0", int value = 0, bool visible = true, params MeterType[] meterTypes)
        {
            Version = version;
            Value = value;
            Visible = visible;
            if (meterTypes == null || meterTypes.Length == 0)
            {
                MeterTypes = new[] { MeterType.M730, MeterType.M730IS, MeterType.MWD730 };
            }
            else
            {
                MeterTypes = meterTypes;
            }
        }
    }

    [Serializable]
    public struct SysSettingsSpartanV3_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// The string fields are marshaled inline at 16, 16 and 32 characters, the same sizes as in
        /// SysSettingsSpartan_t.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String UserDefinedName;
        public DateFormatSpartan_t DateFormat;
        public float NoiseLevel;
        public float dBReference;
        public Language Language;
        public DecimalFormat DecimalChar;
        public DosAutoOff_t AutoOffTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String BLEAuthKey;
        public float CalLevel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String AdminPass;
        public int AdminFlags;

        /// <summary>
        /// Narrows the full settings struct to the V3 layout. It iterates the V3 fields and reads
        /// each same-named field from the boxed v, and every V3 field has a counterpart in
        /// SysSettingsSpartan_t. Settings added after V3, from AutoStoreEnable onward, are dropped.
        /// Values are assigned directly, with no enum mapping.
        /// </summary>
        public static explicit operator SysSettingsSpartanV3_t(SysSettingsSpartan_t v)
        {
            object orgObj, newObj;
            Type orgType, newType;
            SysSettingsSpartanV3_t tmp = new SysSettingsSpartanV3_t();
            orgObj = v;
            newObj = tmp;
            orgType = typeof(SysSettingsSpartanV3_t);
            newType = typeof(SysSettingsSpartan_t);

            foreach (var baseSystemInfo in orgType.GetFields())
            {
                var derivedSystemInfo = newType.GetField(baseSystemInfo.Name);
                baseSystemInfo.SetValue(newObj, derivedSystemInfo.GetValue(orgObj));
            }
            return (SysSettingsSpartanV3_t)newObj;
        }
    }

    [Serializable]
    public struct SysSettingsSpartan_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// JsonProperty gives each setting a fixed TAG_ key in Newtonsoft.Json output, so renaming
        /// a C# field does not change the serialized name.
        /// </summary>
        [JsonProperty("TAG_DEVICE_NAME")]
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String UserDefinedName;

        [JsonProperty("TAG_DATE_FORMAT")]
        public DateFormatSpartan_t DateFormat;
        
        [JsonProperty("TAG_NOISE_LEVEL")]
        public float NoiseLevel;

        [JsonProperty("TAG_DB_REF")]
        public float dBReference;

        [JsonProperty("TAG_LANGUAGE")]
        public Language Language;

        [JsonProperty("TAG_DECIMAL_SEPARATOR")]
        public DecimalFormat DecimalChar;

        [JsonProperty("TAG_AUTO_OFF_TIME")]
        public DosAutoOff_t AutoOffTime;

        [JsonProperty("TAG_BLE_AUTH_KEY")]
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String BLEAuthKey;

        [JsonProperty("TAG_CAL_LEVEL")]
        public float CalLevel;

        [JsonProperty("TAG_ADMIN_PASS")]
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public String AdminPass;

        [JsonProperty("TAG_ADMIN_FLAGS")]
        public int AdminFlags;

        /// <summary>
        /// From here on, fields exist only in this layout and carry Supported tags that name a
        /// meter type. A conversion from V3 leaves them at their defaults.
        /// </summary>
        [JsonProperty("TAG_AUTO_STORE_ENABLE")]
        [Supported(MeterType.M821)]
        public PropOnOff_t AutoStoreEnable;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_ENABLE")]
        public PropOnOff_t ModemEnable;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_PERIOD")]
        public int ModemPeriod;

        /// <summary>
        /// ModemHost and ModemAPN each reserve 256 characters when marshaled, the largest strings
        /// in the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_HOST")]
        public String ModemHost;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_PORT")]
        public int ModemPort;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_APN")]
        public String ModemAPN;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_BACKLIGHT")]
        public int Backlight;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CORRECTION_SELECT")]
        public int CorrSelect;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MIC_SELECT")]
        public MicModel MicSelect;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_PREAMP_SERIAL")]
        public String PreampSerial;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MIC_SERIAL")]
        public String MicSerial;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MIC_MODEL")]
        public String MicModel;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_SENSITIVITY")]
        public float MicSensitivity;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_DC_OUT_ENABLE")]
        public PropOnOff_t DCOutEnable;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_DAC_OUT_ADJUST")]
        public int DACOutAdjust;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_EXT_SHUTOFF_VOLT")]
        public float ExtShutdownVolt;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_NAME")]
        public String CustomMicName;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_SENS_DB")]
        public float CustomMicSensitivity;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_NOISE")]
        public float CustomMicNoiseLevel;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_BLE_CONTROL")]
        public PropOnOff_t BleControl;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_AIRPLANE_MODE")]
        public PropOnOff_t AirplaneMode;

        //SE ONLY

        [Supported(MeterType.M821SE)]
        [JsonProperty("TAG_PREAMP_HEATER_CONTROL")]
        public PreampHeaterControl PreampHeaterControl;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821SE)]
        [JsonProperty("TAG_CAL_MODEL")]
        public String CalibratorModel;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821SE)]
        [JsonProperty("TAG_CAL_SERIAL")]
        public String CalibratorSerial;

        // Casting v3 -> v5
        public static implicit operator SysSettingsSpartan_t(SysSettingsSpartanV3_t v)
        {
            // Builds the newer layout from a V3 value using the same boxed, name-matched copy as
            // the other operators. Fields with no V3 counterpart stay at their defaults.
            object orgObj, newObj;
            Type orgType, newType;
            SysSettingsSpartan_t tmp = new SysSettingsSpartan_t();
            orgObj = v;
            newObj = tmp;
            orgType = typeof(SysSettingsSpartanV3_t);
            newType = typeof(SysSettingsSpartan_t);

            foreach (var baseSystemInfo in orgType.GetFields())
            {
                var derivedSystemInfo = newType.GetField(baseSystemInfo.Name);
                // When the target field is an enum of a different type from the source field, the
                // value is mapped through its member name. The source value is read as an int, the
                // target enum's name for that number is looked up, and the field is set by parsing
                // that name. A number with no name in the target enum leaves the field at its
                // default. Other fields, including enums of the same type, are copied directly.
                if (derivedSystemInfo.FieldType.IsEnum && derivedSystemInfo.FieldType != baseSystemInfo.FieldType)
                {
                    var value = baseSystemInfo.GetValue(orgObj);
                    var enumName = Enum.GetName(derivedSystemInfo.FieldType, (int)value);
                    if (!string.IsNullOrEmpty(enumName))
                    {
                        derivedSystemInfo.SetValue(newObj, Enum.Parse(derivedSystemInfo.FieldType, enumName));
                    }
                }
                else
                {
                    derivedSystemInfo.SetValue(newObj, baseSystemInfo.GetValue(orgObj));
                }
               
            }
            return (SysSettingsSpartan_t)newObj;
        }

        // Casting v4 -> v5
        public static implicit operator SysSettingsSpartan_t(SysSettingsSpartanNoAdmin_t v)
        {
            // Uses the same boxed, name-matched copy but with no enum mapping. Each source field
            // must have a same-named field here of an assignable type, because GetField returns
            // null for a missing name and SetValue rejects a mismatched type. Fields the source
            // lacks stay at their defaults.
            object orgObj, newObj;
            Type orgType, newType;
            SysSettingsSpartan_t tmp = new SysSettingsSpartan_t();
            orgObj = v;
            newObj = tmp;
            orgType = typeof(SysSettingsSpartanNoAdmin_t);
            newType = typeof(SysSettingsSpartan_t);

            foreach (var noAdminSystemInfo in orgType.GetFields())
            {
                var systemInfo = newType.GetField(noAdminSystemInfo.Name);
                systemInfo.SetValue(newObj, noAdminSystemInfo.GetValue(orgObj));
            }

            return (SysSettingsSpartan_t)newObj;
        }
    }
}
