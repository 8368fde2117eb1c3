/*
 * A level followed by 36 inline oba floats, 148 bytes; EventTHRecord_t is this layout plus wind.
 */
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventTimeHistRec_t : ISupportByteArrayConversion
{
    public float level;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)] public float[] oba;    //   36 OBAs
}
