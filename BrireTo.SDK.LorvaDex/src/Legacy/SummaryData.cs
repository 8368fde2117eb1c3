/*
 * Collects summary statistics as arrays with one slot per axis and sum, together with the point
 * count, start time and duration.
 */
using System;

#pragma warning disable 1591
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class SummaryData
    {
        public double points;
        /// <summary>
        /// Every array has HvmConstants.HvmXyzSumCount entries; ApplyRMSValues writes indices 0 to
        /// 3 as X, Y, Z and sum, so a dest array needs at least four entries.
        /// </summary>
        public double[] rms = new double[HvmConstants.HvmXyzSumCount];
        public double[] max = new double[HvmConstants.HvmXyzSumCount];
        public double[] peak = new double[HvmConstants.HvmXyzSumCount];
        public double[] min = new double[HvmConstants.HvmXyzSumCount];
        public double[] vdv = new double[HvmConstants.HvmXyzSumCount];
        public double[] a1 = new double[HvmConstants.HvmXyzSumCount];
        public double[] a2 = new double[HvmConstants.HvmXyzSumCount];
        public double[] a4 = new double[HvmConstants.HvmXyzSumCount];
        public double[] a8 = new double[HvmConstants.HvmXyzSumCount];
        public double[] a8Act = new double[HvmConstants.HvmXyzSumCount];
        public double[] a8Exp = new double[HvmConstants.HvmXyzSumCount];
        public double[] cfmp = new double[HvmConstants.HvmXyzSumCount];
        public DateTime startTime;
        public TimeSpan duration;
        public bool over1DaySafe;

        /// <summary>
        /// Scales each value by time / timeWeighting; for example x = 2, time = 4 and timeWeighting
        /// = 8 store 1. A zero timeWeighting yields infinity, or NaN when the product is also zero.
        /// </summary>
        public void ApplyRMSValues(double[] dest, double x, double y, double z, double sum, double time, double timeWeighting)
        {
            dest[0] = x * time / timeWeighting;
            dest[1] = y * time / timeWeighting;
            dest[2] = z * time / timeWeighting;
            dest[3] = sum * time / timeWeighting;
        }
    }
}
