/*
 * Holds one time history option with its index, two functions of two doubles (IterFunc and
 * EndFunc), and a Value and Time.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy {
    public class TimeHistoryMetric {
        public THOptionId Id { get; set; }
        public Func<double, double, double> IterFunc { get; set; }
        public Func<double, double, double> EndFunc { get; set; }
        public double Value { get; set; }
        public long Time { get; set; }
        public int MetricIdx { get; set; }
        /// <summary>
        /// Value and Time are not set here, so they start at zero.
        /// </summary>
        public TimeHistoryMetric(THOptionId _id, int _idx, Func<double, double, double> _iterFunc, Func<double, double, double> _endFunc) {
            Id = _id;
            MetricIdx = _idx;
            IterFunc = _iterFunc;
            EndFunc = _endFunc;
        }
    }
}
