/*
 * Lays out two measurement records that open with the same six 4-byte fields, flags through
 * endtime, 24 bytes in all. Slm then holds three DetectorTs_t and 48 Detector_t values (12 octave,
 * 36 third-octave), while SlmLevels_t holds two LevelTs_t and five floats. Struct fields keep
 * declaration order in layout, so that order must not change.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public struct Slm : ISupportByteArrayConversion
    {
        public UInt32 flags;
        public float runtime;
        public float pausetime;
        public UInt32 count;
        public UInt32 starttime;
        public UInt32 endtime;

        public Legacy.DetectorTs_t a, c, z;
        /// <summary>
        /// Octave suffixes run 3 to 14 and third suffixes 8 to 43, each without gaps.
        /// </summary>
        public Legacy.Detector_t octave3, octave4, octave5, octave6, octave7, octave8;
        public Legacy.Detector_t octave9, octave10, octave11, octave12, octave13, octave14;
        public Legacy.Detector_t third8, third9, third10, third11, third12, third13, third14, third15;
        public Legacy.Detector_t third16, third17, third18, third19, third20, third21, third22, third23;
        public Legacy.Detector_t third24, third25, third26, third27, third28, third29, third30, third31;
        public Legacy.Detector_t third32, third33, third34, third35, third36, third37, third38, third39;
        public Legacy.Detector_t third40, third41, third42, third43;
    }

    [Serializable]
    public struct SlmLevels_t : ISupportByteArrayConversion
    {
        public UInt32 flags;
        public float runtime;
        public float pausetime;
        public UInt32 count;
        public UInt32 starttime;
        public UInt32 endtime;

        public Legacy.LevelTs_t MHslm;
        public Legacy.LevelTs_t MHpeak;
        /* Continuous measurements */
        public float LAeq;
        public float LCeq;
        public float LwIeq;
        public float Lweq;
        public float LZpeak;
    }
}
