using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Every field is an int, so the struct is 12 bytes and lines up with the other set_* wrappers
    /// in the preference block.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_Enum              : ISupportByteArrayConversion
    {
        public int data;     // barf, must be int, userpref struct needs to have uniform int size
        public int teds;
        public int flags;
    };
}
