using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Sequential layout matches the meter's weather record, and the private accumulators take up
    /// space in it. Keep every field, including the private ones, in place.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WeatherData_t : ISupportByteArrayConversion
    {
        public float WindSpeedAvg;        // the average wind speed in m/s
        public float WindSpeedMax;        // the max wind speed in m/s
        public float WindSpeedMin;        // the min wind speed in m/s

        /// <summary>
        /// Eight 45 degree bins cover the full 360 degree circle. The array must hold exactly 8
        /// elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U4)]
        public UInt32[] WindDirStats;     // wind direction histrogram (45 deg resolution)

        public float WindDirMax;          // wind direction at max speed (deg clockwise from N)

        public float ADC1Avg;             // the ADC1 average voltage
        public float ADC1Max;             // the ADC1 max voltage
        public float ADC1Min;             // the ADC1 min voltage

        public float ADC2Avg;
        public float ADC2Max;
        public float ADC2Min;

        public float ADC3Avg;
        public float ADC3Max;
        public float ADC3Min;

        public float RainTotal;			// total rain measured in mm
        public float RainMaxRate;			// max rain rate measured in mm/hr
        public float RainDuration;		// total rain time (low threshold) in hrs

        // the following accumulators are used as part of the process and not
        // reported to the user. The averages presented to the user are computed from them.
        private UInt32 WindAccm;	    // accumulator for wind averages
        /// <summary>
        /// These private accumulators and counts stay in the layout so the hail fields that follow
        /// land at their correct offsets.
        /// </summary>
        private UInt32 WindCount;
        private float ADC1Accm;	    // accumulator for ADC_1 averages
        private UInt32 ADC1Count;
        private float ADC2Accm;	    // accumulator for ADC_2 averages
        private UInt32 ADC2Count;
        private float ADC3Accm;	    // accumulator for ADC_3 averages
        private UInt32 ADC3Count;
        public float HailTotal;			// total hail measured
        public float HailMaxRate;			// max hail rate measured
        public float HailDuration;		// total hail time
    }
}
