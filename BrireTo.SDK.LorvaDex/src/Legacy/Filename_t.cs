/*
 * A 9-byte name and a short ext; alignment puts ext at offset 10, making 12 bytes.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy;

public struct Filename_t
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
    public string name;
    public short ext;
}
