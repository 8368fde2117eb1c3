/*
 * Fixed-size record for marshalling: two arrays of 36 entries, then counts, a float sample period,
 * a method, a time stamp and 28 unsigned words named not_used.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public struct ByTimeSpectraLevel_t
    {
        /// <summary>
        /// A default instance has null arrays, so allocate all 36 entries before filling or
        /// marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public Rt60_TimeSample_t[] freq;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public DataLimits_t[] idxPts;
        public uint totalCount;
        public uint averageCount;
        public int sampleCount;
        public uint numFreqBands;
        public uint preTriggerCount;
        public float samplePeriod;
        public uint Rt60Method;
        public uint timeStamp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28, ArraySubType = UnmanagedType.U4)]
        public uint[] not_used;
    }
}
