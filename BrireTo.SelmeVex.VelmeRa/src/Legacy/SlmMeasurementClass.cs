/*
 * Plain data structs for settings and measurement records, laid out so they can be marshaled to
 * and from unmanaged memory. Each set_ struct pairs one value with teds and flags integers, so
 * settings of different value types share a common tail. slm and slm2 declare the same leading
 * fields and the same bands in the same order. slm names every octave and third band as its own
 * field, while slm2 packs those bands into fixed-length arrays.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    using Custom;
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Serializable]
    public struct degmin
    {
        public int deg;
        public float min;
    }

    [Serializable]
    public struct set_Enum
    {
        public int data;
        public int teds;
        public int flags;
    }

    /// <summary>
    /// Same three int fields as set_Enum; data holds a single int, not a collection of floats.
    /// </summary>
    [Serializable]
    public struct set_EnumFloats
    {
        public int data;
        public int teds;
        public int flags;
    }

    [Serializable]
    public struct set_EnumInts
    {
        public int data;
        public int teds;
        public int flags;
    }

    [Serializable]
    public struct set_Float
    {
        public float data;
        public int teds;
        public int flags;
    }

    [Serializable]
    public struct set_IPAddr
    {
        /// <summary>
        /// Marshaled inline as four bytes rather than as a pointer, so an array of any other length
        /// does not match the declared layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
        public byte[] data;
        public int teds;
        public int flags;
    }

    [Serializable]
    public struct set_Int
    {
        public int data;
        public int teds;
        public int flags;
    }

    [Serializable]
    public struct set_String
    {
        /// <summary>
        /// Marshaled inline as a fixed 255-character buffer. ByValTStr keeps room for the
        /// terminating null, so at most 254 characters survive and longer strings are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0xff)]
        public string data;
        public int teds;
        public int flags;
    }

    [Serializable]
    public struct set_UnsignedInt
    {
        public uint data;
        public int teds;
        public int flags;
    }

    /// <summary>
    /// Every band is its own field, so adding or removing a band changes the struct size and shifts
    /// every later field.
    /// </summary>
    [Serializable]
    public struct slm
    {
        public uint flags;
        public float runtime;
        public float pausetime;
        public uint count;
        public uint starttime;
        public uint endtime;
        public SLM.DetectorTs_t a;
        public SLM.DetectorTs_t c;
        public SLM.DetectorTs_t z;
        public SLM.Detector_t octave3;
        public SLM.Detector_t octave4;
        public SLM.Detector_t octave5;
        public SLM.Detector_t octave6;
        public SLM.Detector_t octave7;
        public SLM.Detector_t octave8;
        public SLM.Detector_t octave9;
        public SLM.Detector_t octave10;
        public SLM.Detector_t octave11;
        public SLM.Detector_t octave12;
        public SLM.Detector_t octave13;
        public SLM.Detector_t octave14;
        public SLM.Detector_t third8;
        public SLM.Detector_t third9;
        public SLM.Detector_t third10;
        public SLM.Detector_t third11;
        public SLM.Detector_t third12;
        public SLM.Detector_t third13;
        public SLM.Detector_t third14;
        public SLM.Detector_t third15;
        public SLM.Detector_t third16;
        public SLM.Detector_t third17;
        public SLM.Detector_t third18;
        public SLM.Detector_t third19;
        public SLM.Detector_t third20;
        public SLM.Detector_t third21;
        public SLM.Detector_t third22;
        public SLM.Detector_t third23;
        public SLM.Detector_t third24;
        public SLM.Detector_t third25;
        public SLM.Detector_t third26;
        public SLM.Detector_t third27;
        public SLM.Detector_t third28;
        public SLM.Detector_t third29;
        public SLM.Detector_t third30;
        public SLM.Detector_t third31;
        public SLM.Detector_t third32;
        public SLM.Detector_t third33;
        public SLM.Detector_t third34;
        public SLM.Detector_t third35;
        public SLM.Detector_t third36;
        public SLM.Detector_t third37;
        public SLM.Detector_t third38;
        public SLM.Detector_t third39;
        public SLM.Detector_t third40;
        public SLM.Detector_t third41;
        public SLM.Detector_t third42;
        public SLM.Detector_t third43;
    }

	public struct slm2 {
		public uint flags;
		public float runtime;
		public float pausetime;
		public uint count;
		public uint starttime;
		public uint endtime;
		public SLM.DetectorTs_t a;
		public SLM.DetectorTs_t c;
		public SLM.DetectorTs_t z;

		/// <summary>
		/// Element i is band i + 3, across twelve bands: octave[0] matches slm.octave3 and
		/// octave[11] matches slm.octave14.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
		public SLM.Detector_t[] octave; // qty 3..14

		/// <summary>
		/// Element i is band i + 8, across 36 bands: third[0] matches slm.third8 and third[35]
		/// matches slm.third43.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public SLM.Detector_t[] third; // qty 8..43

	}

    public struct stTHItemInfo_t
    {
        public int ndx;
        public Custom.THOptionId id;
        public Custom.THOptionType type;
        public string label;
    }

    public struct stTHOptionInfo_t
    {
        public Custom.THOptionId id;
        public Custom.THOptionFlag flag;
        public uint option;
        public Custom.THOptionType type;
        public string label;
        public int length;
    }
}
