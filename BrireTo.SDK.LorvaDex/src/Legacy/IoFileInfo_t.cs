using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy;

public struct IoFileInfo_t
{
    /// <summary>
    /// At most 15 characters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string name;       // null terminated (8.3 + '\0')...
    public int size;                                                            // Size in bytes of file
    /// <summary>
    /// A 64-bit value, so the alignment pads it.
    /// </summary>
    public ulong start_time;                                                    // Start or creation time (UTC)
    public uint index;                                                         /* File index.                          */
};
