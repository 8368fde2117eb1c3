using System;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A setting held as raw bytes (UTF-8, NUL-terminated) in the same 255-byte field as
    /// set_String, so that text such as custom units keeps characters outside ASCII.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_ByteString : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255, ArraySubType = UnmanagedType.U1)]
        public byte[] data;
        public int teds;
        public int flags;

        public override string ToString()
        {
            if (data == null)
            {
                return string.Empty;
            }
            int len = Array.IndexOf(data, (byte)0);
            return Encoding.UTF8.GetString(data, 0, len < 0 ? data.Length : len);
        }
    }
}
