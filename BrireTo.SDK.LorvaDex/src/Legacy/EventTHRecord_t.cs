/*
 * One level, 36 oba floats held inline by ByValArray, then an 8-byte wind record: 156 bytes when
 * marshalled.
 */
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventTHRecord_t : ISupportByteArrayConversion
{
    public float level;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)] public float[] oba;
    public EventTHWind_t wind;
};
