using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Same 12 byte int layout as set_Enum. Keep the fields as ints so the size stays the same.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_EnumFloats         : ISupportByteArrayConversion
    {
        public int data;     // barf, must be int, userpref struct needs to have uniform int size
        public int teds;
        public int flags;
    }
}
