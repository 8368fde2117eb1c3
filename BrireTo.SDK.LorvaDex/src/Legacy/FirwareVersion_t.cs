/*
 * Three int version parts, 12 bytes, then null-terminated fixed-width date, time and ver text of
 * 12, 9 and 13 bytes, so they hold at most 11, 8 and 12 characters.
 */
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct FirwareVersion_t : ISupportByteArrayConversion
{
    public int major;
    public int minor;
    public int build;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]public string date;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)] public string time;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)] public string ver;
}
