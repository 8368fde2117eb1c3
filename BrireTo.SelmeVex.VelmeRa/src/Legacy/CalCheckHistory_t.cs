/*
 * Calibration check history as two inline arrays of 11 entries each, one of CalData2_t and one of
 * 4-byte floats.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    //-------------
    // Calibration Check History Block
    //-------------
    [Serializable, StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CalCheckHistory_t
    {
        /// <summary>
        /// A default instance has null arrays, so allocate 11 entries for each before use.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        public CalData2_t[] data;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.R4)]
        public float[] standardLevel; // Persisted for history
    }
}
