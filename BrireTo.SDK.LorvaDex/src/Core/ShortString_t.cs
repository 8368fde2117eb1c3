/*
 * A sequential struct marshalled as an inline array of 16 chars, half the length of
 * MediumString_t.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core {
    [StructLayout(LayoutKind.Sequential)]
    public struct ShortString_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] value;
    }
}
