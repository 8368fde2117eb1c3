using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Extension
{
    /// <summary>
    /// HvmRecord extensions - an extension is a C# construct that makes it appear as tho these methods and properties are members of 
    /// the HvmRecord class itself, even tho they are from, and defined by, a different class.
    /// </summary>
    public static class HvmRecordExtensions
    {
        /// <summary>
        /// Convert the HVM Recorder enumerated value for average time to an integer value in seconds.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static int GetHvmAverageTime(this IntervalTimeEnum data)
        {
            string aveStr = string.Empty;
            // The text produced alongside the seconds is discarded here.
            return HvmRecordExtensions.GetHvmAveTime(data, out aveStr);
        }
        /// <summary>
        /// Convert the HVM Recorder enumerated value for average time to a string
        /// </summary>
        /// <param name="data"></param>
        /// <param name="returnString"></param>
        /// <returns></returns>
        public static string GetHvmAverageTime(this IntervalTimeEnum data, bool returnString)
        {
            // The returnString flag is never read; it only selects this overload, which returns
            // the label instead of the seconds.
            string aveStr = string.Empty;
            int time = HvmRecordExtensions.GetHvmAveTime(data, out aveStr);

            return aveStr;
        }
        /// <summary>
        /// Private method, does all the conversion work local to the extension.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="aveStr"></param>
        /// <returns></returns>
        private static int GetHvmAveTime(IntervalTimeEnum data, out string aveStr)
        {
            int avt = 0;
            aveStr = string.Empty;

            // A value not listed leaves avt at 0, which falls through to the minutes branch and
            // reads "0 minutes".
            switch (data)
            {
                // Slow is treated as a 1 second interval.
                case IntervalTimeEnum.Slow:
                    avt = 1;
                    break;
                case IntervalTimeEnum.A1Sec:
                    avt = 1;
                    break;
                case IntervalTimeEnum.A2Sec:
                    avt = 2;
                    break;
                case IntervalTimeEnum.A5Sec:
                    avt = 5;
                    break;
                case IntervalTimeEnum.A10Sec:
                    avt = 10;
                    break;
                case IntervalTimeEnum.A20Sec:
                    avt = 20;
                    break;
                case IntervalTimeEnum.A30Sec:
                    avt = 30;
                    break;
                case IntervalTimeEnum.A60Sec:
                    avt = 60;
                    break;
                case IntervalTimeEnum.A2Min:
                    avt = 120;
                    break;
                case IntervalTimeEnum.A5Min:
                    avt = 300;
                    break;
                case IntervalTimeEnum.A10Min:
                    avt = 600;
                    break;
                case IntervalTimeEnum.A20Min:
                    avt = 1200;
                    break;
                case IntervalTimeEnum.A30Min:
                    avt = 1800;
                    break;
                case IntervalTimeEnum.A60Min:
                    avt = 3600;
                    break;

            }
            // At 120 seconds and above the label switches to whole minutes, so 120 reads "2
            // minutes" and 3600 reads "60 minutes".
            if (avt == 1)
            {
                aveStr = string.Format("{0} second", avt);
            }
            else if (avt > 1 && avt < 120)
            {
                aveStr = string.Format("{0} seconds", avt);
            }
            else
            {
                aveStr = string.Format("{0} minutes", avt / 60);
            }
            return avt;
        }
        /// <summary>
        /// Extension to convert HVM Recorder measurement values from Exposure Reference, Selected Units and the double decibel reference levels
        /// into a float (IEEE 754 single precision); Total Integration not implemented currently
        /// </summary>
        /// <param name="data"></param>
        /// <param name="units"></param>
        /// <param name="dbRef"></param>
        /// <param name="integration"></param>
        /// <returns></returns>
        public static float GetHvmExpRefVal(this ExposureRef data, HvmUnits units, ReferenceLevel dbRef, IntMethod integration)
        {
            double result = 0;
            double dResult, logResult = 0;
            double amplitude = 1;
            double dbReference = 0.0;
            //
            // First convert the Normalized Reference Value to meters per second squared
            //
            switch (data)
            {
                // An unlisted reference leaves result at 0. That gives 0 in the linear units, and
                // in dB it takes the non-positive branch.
                case ExposureRef.R2_8:
                    result = 2.8;
                    break;
                case ExposureRef.R2_5:
                    result = 2.5;
                    break;
                case ExposureRef.R4_0:
                    result = 4;
                    break;
                case ExposureRef.R5_0:
                    result = 5;
                    break;
            }

            // Each factor converts from m/s², e.g. 2.8 m/s² in g is 2.8 / 9.80665 ≈ 0.2855.
            switch (units)
            {
                case HvmUnits.Cm_PerSecSq:
                    result *= 100.0;
                    break;
                case HvmUnits.Ft_PerSecSq:
                    result *= 3.28084;
                    break;
                case HvmUnits.Inch_PerSecSq:
                    result *= 39.3701;
                    break;
                case HvmUnits.g:
                    result /= 9.80665;
                    break;
                case HvmUnits.dB:
                    // Any reference level other than R10e_6 is treated as 1e-5.
                    dbReference = dbRef == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5;
                    // Integrated data is scaled up by 1e3 for single or 1e6 for double before the
                    // log is taken.
                    if (integration != IntMethod.None)
                    {
                        // Accelerations are in mpss for VLF, it should be done in maybe instead of multiplying for integrated data instead
                        result /= integration == IntMethod.Single ? 1e-3 : 1e-6;
                    }

                    // Log10 is only defined for positive values, so zero and negative results take
                    // the other branch instead.
                    if (result > 0)
                    {
                        // The result is 20·log10(value / reference). For example, 2.8 against 1e-5
                        // gives 20 × (0.4472 + 5) ≈ 108.9 dB.
                        logResult = Math.Log10(result) - Math.Log10(dbReference) - Math.Log10(amplitude);
                        // Values this close to zero come from floating-point rounding, so they are
                        // snapped to an exact 0 dB.
                        if (Math.Abs(logResult) < 2E-9)
                        {
                            logResult = 0.0;
                        }
                    }
                    else
                    {
                        logResult = Math.Log10(dbReference) - Math.Log10(amplitude);
                    }
                    dResult = logResult * 20;
                    result = dResult;
                    break;
                case HvmUnits.Microns_PerSecSq:
                    result /= 1e-6;
                    break;
                case HvmUnits.M_PerSecSq:
                    break;
            }

            // The result is narrowed from double to single precision here.
            return (float)result;
        }
        /// <summary>
        /// Extension method to convert a double in specified units to the raw value used by the Recorder, in m/s^2
        /// </summary>
        /// <param name="data"></param>
        /// <param name="units"></param>
        /// <returns></returns>
        public static double FromSpecifiedUnitsToMpS2(this double data, HvmUnits units, ReferenceLevel dbRef = ReferenceLevel.R10e_5, IntMethod integration = IntMethod.None)
        {
            // Unlisted units, including M_PerSecSq, pass the value through unchanged.
            double result = data;
            double amplitude = 1.0;
            double dbReference = 0.0;
            switch (units)
            {
                case HvmUnits.Cm_PerSecSq:
                    result = data * 0.01;
                    break;
                case HvmUnits.Ft_PerSecSq:
                    result = data / 3.28084;
                    break;
                case HvmUnits.Inch_PerSecSq:
                    result = data / 39.3701;
                    break;
                case HvmUnits.g:
                    result = data * 9.80665;
                    break;
                case HvmUnits.dB:
                    // This is the inverse of the dB formula: value = 10^(dB/20) × reference. For
                    // example, 108.9 dB against 1e-5 gives ≈ 2.79 m/s².
                    result = data / 20;
                    dbReference = dbRef == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5;
                    result = Math.Pow(10, result + Math.Log10(dbReference) + Math.Log10(amplitude));
                    // The integration scaling reverses the division done in GetHvmExpRefVal.
                    if (integration != IntMethod.None)
                    {
                        // Accelerations are in mpss for VLF, it should be done in maybe instead of multiplying for integrated data instead
                        result *= integration == IntMethod.Single ? 1e-3 : 1e-6;
                    }
                    break;
                case HvmUnits.Microns_PerSecSq:
                    result = data * 1e-6;
                    break;
            }

            return result;
        }
        /// <summary>
        /// Converts a value in m/s² into the given units, with the factors of GetHvmExpRefVal; the
        /// reverse of FromSpecifiedUnitsToMpS2.
        /// </summary>
        public static double FromMps2(this double value, HvmUnits units, ReferenceLevel dbRef = ReferenceLevel.R10e_5, IntMethod integration = IntMethod.None)
        {
            double result = value;
            switch (units)
            {
                case HvmUnits.Cm_PerSecSq:
                    result *= 100.0;
                    break;
                case HvmUnits.Ft_PerSecSq:
                    result *= 3.28084;
                    break;
                case HvmUnits.Inch_PerSecSq:
                    result *= 39.3701;
                    break;
                case HvmUnits.g:
                    result /= 9.80665;
                    break;
                case HvmUnits.Microns_PerSecSq:
                    result /= 1e-6;
                    break;
                case HvmUnits.dB:
                    double dbReference = dbRef == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5;
                    if (integration != IntMethod.None)
                    {
                        result /= integration == IntMethod.Single ? 1e-3 : 1e-6;
                    }
                    double logResult = result > 0 ? Math.Log10(result) - Math.Log10(dbReference) : Math.Log10(dbReference);
                    if (Math.Abs(logResult) < 2E-9)
                    {
                        logResult = 0.0;
                    }
                    result = logResult * 20;
                    break;
            }
            return result;
        }

        /// <summary>
        /// A value in m/s² in the record's selected units, dB reference and integration.
        /// </summary>
        public static double FromMps2(this double value, IHvmRecord rec) => value.FromMps2(rec.SelectedUnits, rec.dBReference, rec.Integration);

        public static float FromMps2(this float value, IHvmRecord rec) => (float)((double)value).FromMps2(rec);

        /// <summary>
        /// A value in the record's selected units back in m/s².
        /// </summary>
        public static double ToMps2(this double value, IHvmRecord rec) => value.FromSpecifiedUnitsToMpS2(rec.SelectedUnits, rec.dBReference, rec.Integration);

        public static float ToMps2(this float value, IHvmRecord rec) => (float)((double)value).ToMps2(rec);

        /// <summary>
        /// Extension method to convert a float in specified units to the raw value used by the Recorder, in m/s^2
        /// </summary>
        /// <param name="data"></param>
        /// <param name="units"></param>
        /// <param name="dbRef"></param>
        /// <param name="integration"></param>
        /// <returns></returns>
        public static float FromSpecifiedUnits(this float data, HvmUnits units, ReferenceLevel dbRef, IntMethod integration)
        {
            // The float is widened to double for the conversion, then narrowed back.
            return (float)((double)data).FromSpecifiedUnitsToMpS2(units, dbRef, integration);
        }
        /// <summary>
        /// Get the preferred units as a string, based on the selected measurement resolution plus any double integrations.
        /// </summary>
        /// <param name="rec"></param>
        /// <param name="integration"></param>
        /// <returns></returns>
        public static string GetPreferredUnits(this BrireTo.SDK.LorvaDex.Interface.IHvmRecord rec, IntMethod integration = IntMethod.None)
        {
            string strUnit = String.Empty;
            switch (rec.SelectedUnits)
            {
                case HvmUnits.Cm_PerSecSq:
                    strUnit = "cm/s²";
                    break;
                case HvmUnits.dB:
                    strUnit = "dB";
                    break;
                case HvmUnits.Ft_PerSecSq:
                    strUnit = "ft/s²";
                    break;
                case HvmUnits.g:
                    strUnit = "g";
                    break;
                case HvmUnits.Inch_PerSecSq:
                    strUnit = "in/s²";
                    break;
                case HvmUnits.Microns_PerSecSq:
                    // This label is shown as "µ/s²".
                    strUnit = "µ/s²";
                    break;
                // Any unit not listed, including M_PerSecSq, is labelled as m/s².
                default:
                    strUnit = "m/s²";
                    break;
            }
            // Integration lowers the time power of the label. For example, single turns "m/s²"
            // into "m/s", and double turns it into "m".
            switch (integration)
            {
                case IntMethod.Single:
                    // The dB label contains no "s²", so it stays unchanged under integration.
                    strUnit = strUnit.Replace("s²", "s");
                    break;
                case IntMethod.Double:
                    strUnit = strUnit.Replace("/s²", "");
                    break;
            }
            return strUnit;
        }
        /// <summary>
        /// Get the preferred unit based on HvmRecord's measurement resolution selection.
        /// </summary>
        /// <param name="rec"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double GetPreferredUnits(this IHvmRecord rec, double value)
        {
            return rec.SelectedUnits.GetPreferredUnits(value);
        }
        /// <summary>
        /// Get the preferred unit from the supplied selected unit value.
        /// </summary>
        /// <param name="units"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static double GetPreferredUnits(this HvmUnits units, double value)
        {
            // These factors convert from m/s² into the selected unit. They are more precise than
            // the ones in GetHvmExpRefVal, so the two can differ in the last digits.
            double mod = 0;
            switch (units)
            {
                case HvmUnits.Cm_PerSecSq:
                    mod = value * 100.0; //cm/s2 factor
                    break;
                case HvmUnits.dB:
                    // dB values are returned unchanged; no logarithm is applied here.
                    mod = value * 1.0; //dB factor
                    break;
                case HvmUnits.Ft_PerSecSq:
                    mod = value * 3.2808399; //ft/s2 factor
                    break;
                case HvmUnits.g:
                    mod = value * 0.101971621; //g factor
                    break;
                case HvmUnits.Inch_PerSecSq:
                    mod = value * 39.3700787; //inch/s2 factor
                    break;
                case HvmUnits.Microns_PerSecSq:
                    mod = value * 1e6;
                    break;
                default:
                    mod = value * 1.0; //m/s2 factor
                    break;
            }
            return mod;
        }
        /// <summary>
        /// Convert a generic object to a double-precision floating-point value.
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static double ToDouble(this object src)
        {
            // Null, a string that fails to parse, and any type not listed all return 0.
            double result = 0.0;

            if (src != null)
            {
                // The string is parsed with the current culture, so "1,5" may read as 1.5 or as 15
                // depending on the locale.
                if (src is string)
                    Double.TryParse((string)src, out result);
                else if (src is Single)
                    result = (double)(Single)src;
                else if (src is double)
                    result = (double)src;
                else if (src is decimal)
                    result = (double)(decimal)src;
                else if (src is sbyte)
                    result = (double)(sbyte)src;
                else if (src is byte)
                    result = (double)(byte)src;
                else if (src is short)
                    result = (double)(short)src;
                else if (src is ushort)
                    result = (double)(ushort)src;
                else if (src is int)
                    result = (double)(int)src;
                else if (src is uint)
                    result = (double)(uint)src;
                else if (src is long)
                    result = (double)(long)src;
                else if (src is ulong)
                    result = (double)(ulong)src;
            }

            return result;
        }
    }
}
