/*
 * A struct laid out sequentially and marshalled as an inline array of exactly 32 chars.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core {
    [StructLayout(LayoutKind.Sequential)]
    public struct MediumString_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public char[] value;
    }
}
