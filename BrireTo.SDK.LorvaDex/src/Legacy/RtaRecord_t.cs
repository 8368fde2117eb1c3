using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// A room acoustics RTA record (L1, L2 or B2): the common header, then one level for each of the
/// 36 third-octave bands.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct RtaRecord_t : ISupportByteArrayConversion
{
	public RaHeader_t stHdr;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] level;
}
