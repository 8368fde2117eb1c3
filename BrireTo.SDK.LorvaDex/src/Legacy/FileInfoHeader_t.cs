using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy;

public struct FileInfoHeader_t
{
    /// <summary>
    /// 13 bytes, from 0 to 12, so tag is padded to offset 16.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)] public string name;     // null terminated (8.3 + '\0')...
    public int tag;                                                               // Tag
    public int ver;                                                               // Version Number
    public int size;                                                              // File Size
    /// <summary>
    /// The size is 32 bytes with that padding.
    /// </summary>
    public int crc;                                                               // 32 bit crc of file, for now always zero.
}
