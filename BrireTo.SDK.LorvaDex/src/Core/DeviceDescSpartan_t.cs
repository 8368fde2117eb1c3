using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Device description strcuture
    /// </summary>
    
    [Serializable]
    public unsafe struct DeviceDescSpartan_t : ISupportByteArrayConversion
    {

        /// <summary>
        /// Fixed 2048-byte text buffer; unused bytes are expected to be zero so decoding can stop
        /// at the first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 2048)]
        public byte[] deviceDesc;
        public int length;

        /// <summary>
        /// Converts the fixed-size byte array to a string,
        /// stopping at the first null terminator.
        /// </summary>
        public override string ToString()
        {
            // Use UTF8 to decode, or choose your desired Encoding
            var str = System.Text.Encoding.UTF8.GetString(deviceDesc);
            // A null deviceDesc makes GetString throw; the length field is not used when decoding.
            int nullIndex = str.IndexOf('\0');
            if (nullIndex >= 0)
            {
                // Trim everything after the first null character
                str = str.Substring(0, nullIndex);
            }
            // With no null byte the whole 2048-byte decode is returned.
            return str;
        }
    }
}
