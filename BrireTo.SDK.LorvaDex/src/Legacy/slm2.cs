/*
 * Groups flags, runtime, pausetime, a count and start and end stamps with three DetectorTs_t
 * blocks and inline Detector_t arrays of 12 (octave) and 36 (third). Both arrays need at least
 * that many elements before marshalling.
 */
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [StructLayout(LayoutKind.Sequential)]
    public struct slm2 : ISupportByteArrayConversion
    {

        public uint flags;
        public float runtime;
        public float pausetime;
        public uint count;
        public uint starttime;
        public uint endtime;
        public DetectorTs_t a;
        public DetectorTs_t c;
        public DetectorTs_t z;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public Detector_t[] octave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public Detector_t[] third;

    }
}
