using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Doesn't appear to be where Microsoft puts it, so be careful.  Use microsoft as primary
    /// </summary>
    public struct IoFileInfo
    {
        /// <summary>
        /// Exactly 16 characters. Longer names are cut off when marshalled.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string fileName;
        public Int32 fileSize;
        public UInt32 fileTime;
        public Int32 fileIndex;
    }

}
