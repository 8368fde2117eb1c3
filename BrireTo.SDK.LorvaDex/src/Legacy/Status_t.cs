using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// No StructLayout is given, so the default sequential layout applies; the pad array rounds the
    /// struct to a multiple of eight bytes.
    /// </summary>
    [Serializable]
    public struct Status_t : LorvaDex.Interface.ISupportByteArrayConversion
    {
        public uint uiStatusFlags;
        public uint uiLxTFlags;
        public uint uiRunFlags;
        public Int32 nMode; // OpMode_en

        // Time -  from SoftClock
        public uint tv_sec;
        public uint tv_usec;

        // Sound and dose levels
        public float fSPL;
        public float fPeak;

        // Power and Measurement Hardware
        public float fBatVolt;// +999 if no battery
        public float fExtVolt;// 0 if no power
        public float fTemperature;// zero or negative for unknown

        // Last event
        public Int32 nEventNum;
        public float fEventLevel;
        public Int32 nEventTime;

        // Error flags
        public Int32 nErrorFlags;
        /// <summary>
        /// The fixed buffer needs an unsafe context to compile.
        /// </summary>
        private unsafe fixed byte pad[4];

    }


    /// <summary>
    /// lnTable must hold exactly 2002 entries when marshalled.
    /// </summary>
    [Serializable]
    public struct SlmLnInfo_t
    {
        public int version;
        public int samples;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2002, ArraySubType = UnmanagedType.I4)]
        public int[] lnTable;
        public float baseDB;
        /// <summary>
        /// A status of zero means no error.
        /// </summary>
        public int status;           /**< error status, 0==noerr */
    }
}
