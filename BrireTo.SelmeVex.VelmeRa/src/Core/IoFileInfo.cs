/*
 * Sequential marshalled record: a name stored inline in 16 characters, counting its terminator,
 * then size, time and index.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Core
{
    [StructLayout(LayoutKind.Sequential)]
    public struct IoFileInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string fileName;
        public int fileSize;
        public uint fileTime;
        public int fileIndex;
    };
}
