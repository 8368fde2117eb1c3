/*
 * Eight 32-bit words of report flag bits, laid out sequentially and keyed in JSON by the
 * TAG_REPORT_FLAGS names. Each set bit selects one report section.
 */
using System;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// JsonProperty sets each field's Json.NET key, so renaming a field leaves the JSON keys
    /// unchanged.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct CustomReportSettingsSpartan_t : Interface.ISupportByteArrayConversion
    {
        /// <summary>
        /// Bit n is tested with (CustomReportFlags0 &amp; (1u &lt;&lt; n)) != 0. For example, Notes
        /// at bit 8 is 0x100, and Session Log together with Notes gives 0x180.
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS0")]         public UInt32 CustomReportFlags0;        //  Bit 0   -      LPEAK Z
                                                                                                   //  Bit 1   -      LPEAK Model
                                                                                                   //  Bit 2   -      LPEAK Meter
                                                                                                   //  Bit 3   -      LPEAK Cal
                                                                                                   //  Bit 4   -      LPEAK Current
                                                                                                   //  Bit 5   -      OBA
                                                                                                   //  Bit 6   -      Sound Level Meter Results
                                                                                                   //  Bit 7   -      Session Log
                                                                                                   //  Bit 8   -      Notes
                                                                                                   //  Bit 9   -      Spectral Data
                                                                                                   //  Bit 10  -      One-third Sound Level Results
                                                                                                   //  Bit 11  -      One-third Linear Data
                                                                                                   //  Bit 12  -      Interval Data

        [JsonProperty("TAG_REPORT_FLAGS1")] public UInt32 CustomReportFlags1;                // Bit 0    -     Device News
        /// <summary>
        /// Only bit 0 is listed for Flags1 and Flags2. Their other bits carry no meaning shown
        /// here.
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS2")] public UInt32 CustomReportFlags2;                // Bit 0    -     TIME_HISTORY
        /// <summary>
        /// Words 3 to 7 list no bits, but they keep the struct at eight words, 32 bytes.
        /// </summary>
        [JsonProperty("TAG_REPORT_FLAGS3")] public UInt32 CustomReportFlags3;
        [JsonProperty("TAG_REPORT_FLAGS4")] public UInt32 CustomReportFlags4;
        [JsonProperty("TAG_REPORT_FLAGS5")] public UInt32 CustomReportFlags5;
        [JsonProperty("TAG_REPORT_FLAGS6")] public UInt32 CustomReportFlags6;
        [JsonProperty("TAG_REPORT_FLAGS7")] public UInt32 CustomReportFlags7;
    }
}
