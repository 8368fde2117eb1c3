/*
 * Overlays a 16-byte record in which offsets 8 and 12 each hold one 4-byte value read two ways, so
 * writing one name overwrites the other; setting level to 1.0f makes record read 1065353216.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct TimeHistory_t : LorvaDex.Interface.ISupportByteArrayConversion
    {
        [FieldOffset(0)]
        public uint flag;
        [FieldOffset(4)]
        public uint timestamp;

        // shared by action and duration
        [FieldOffset(8)]
        public uint action;
        [FieldOffset(8)]
        public float duration;

        // shared by record and level
        [FieldOffset(12)]
        public int record;
        [FieldOffset(12)]
        public float level;
    }
}
