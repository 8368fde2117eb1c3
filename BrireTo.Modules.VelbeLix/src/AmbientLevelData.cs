/*
 * Holds one ambient level test as a serializable struct with equipment info, a booth description,
 * 33 float SPL readings, and the test date and name, each field sized for its marshalled form.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct AmbientLevelData : ISupportByteArrayConversion
    {
        public CustomerInfo Customer;
        public SlmInfo Slm;
        public MicrophoneInfo Mic;
        public PreampInfo Preamp;
        public CalibratorInfo Calibrator;
        /// <summary>
        /// ByValTStr size 41 includes the terminating null, so 40 characters fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string BoothDescription;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33, ArraySubType = UnmanagedType.R4)]
        public float[] Measured3rdOctSpl;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string TestDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string TestName;
    }
}
