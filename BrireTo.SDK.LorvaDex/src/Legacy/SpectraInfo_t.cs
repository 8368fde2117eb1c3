/*
 * Holds three Int32 header fields and three 36-float spectra, each array marshaled inline, so the
 * marshaled record is 12 + 3 × 144 = 444 bytes.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct SpectraInfo_t : LorvaDex.Interface.ISupportByteArrayConversion
    {
        public Int32 type; //hard coded
        public Int32 bandWidth;
        public Int32 range;
        /// <summary>
        /// Each inline slot takes 36 four-byte floats, 144 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
        public float[] overallSpectra;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
        public float[] maxSpectra;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
        public float[] minSpectra;
    }
}
