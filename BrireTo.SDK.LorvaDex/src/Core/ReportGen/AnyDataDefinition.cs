/*
 * Builds a fixed grid of A-, C- and Z-weighted levels from a record's AnyData block for a report.
 * The constructor fills eight rows: Leq, the slow, fast and impulse maxima and minima, and peak.
 * Each row pairs a level converted with SlmConvert.ToDecibels with the time stamp of that extreme.
 * AnyDataRow stores the six values and marks itself visible when any weighting has a level above
 * -99, so rows without data can be hidden.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    public class AnyDataDefinition {
        public AnyDataDefinition(SlmRecord record) {
            // Leq is taken from each weighting's linear level and passes 0 for every time.
            Leq = new AnyDataRow(
                                    SlmConvert.ToDecibels(record.AnyData.a.linear.level),0,
                                    SlmConvert.ToDecibels(record.AnyData.c.linear.level),0,
                                    SlmConvert.ToDecibels(record.AnyData.z.linear.level),0);

            // The maximum rows pair each detector's max with its tmax; the fast and impulse rows
            // below follow the same pattern.
            LSmax = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.slow.max), record.AnyData.a.slow.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.c.slow.max), record.AnyData.c.slow.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.z.slow.max), record.AnyData.z.slow.tmax);


            LFmax = new AnyDataRow(SlmConvert.ToDecibels (record.AnyData.a.fast.max), record.AnyData.a.fast.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.c.fast.max), record.AnyData.c.fast.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.z.fast.max), record.AnyData.z.fast.tmax);


            LImax = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.impulse.max), record.AnyData.a.impulse.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.c.impulse.max), record.AnyData.c.impulse.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.z.impulse.max), record.AnyData.z.impulse.tmax);

            // The minimum rows use min and tmin instead of max and tmax.
            LSmin = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.slow.min), record.AnyData.a.slow.tmin,
                                    SlmConvert.ToDecibels(record.AnyData.c.slow.min), record.AnyData.c.slow.tmin,
                                    SlmConvert.ToDecibels(record.AnyData.z.slow.min), record.AnyData.z.slow.tmin);


            LFmin = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.fast.min), record.AnyData.a.fast.tmin,
                                    SlmConvert.ToDecibels(record.AnyData.c.fast.min), record.AnyData.c.fast.tmin,
                                    SlmConvert.ToDecibels(record.AnyData.z.fast.min), record.AnyData.z.fast.tmin);


            LImin = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.impulse.min), record.AnyData.a.impulse.tmin,
                                    SlmConvert.ToDecibels(record.AnyData.c.impulse.min), record.AnyData.c.impulse.tmin,
                                    SlmConvert.ToDecibels(record.AnyData.z.impulse.min), record.AnyData.z.impulse.tmin);


            // Peak reads only peak.max and peak.tmax, so there is no peak minimum row.
            Lpeak = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.peak.max), record.AnyData.a.peak.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.c.peak.max), record.AnyData.c.peak.tmax,
                                    SlmConvert.ToDecibels(record.AnyData.z.peak.max), record.AnyData.z.peak.tmax);
        }

        public AnyDataRow Leq { get; private set; }
        public AnyDataRow LSmax { get; private set; }
        public AnyDataRow LFmax { get; private set; }
        public AnyDataRow LImax { get; private set; }
        public AnyDataRow LSmin { get; private set; }
        public AnyDataRow LFmin { get; private set; }
        public AnyDataRow LImin { get; private set; }
        public AnyDataRow Lpeak { get; private set; }
    }

    public class AnyDataRow {
        /// <summary>
        /// Arguments come in level-then-time pairs in the order A, C, Z.
        /// </summary>
        public AnyDataRow(double aLvl, uint aTm, double cLvl, uint cTm, double zLvl, uint zTm) {
            this.ALevel = aLvl;
            this.ATime = aTm;
            this.CLevel = cLvl;
            this.CTime = cTm;
            this.ZLevel = zLvl;
            this.ZTime = zTm;

            // The bound is strict: levels of -100, -99 and -150 leave the row hidden, because -99
            // is not greater than -99. NaN levels also compare false.
            Visible = (aLvl > -99) || (cLvl > -99) || (zLvl > -99);
        }

        public bool Visible { get; private set; }

        public double ALevel { get; private set; }
        public uint ATime { get; private set; }

        public double CLevel { get; private set; }
        public uint CTime { get; private set; }


        public double ZLevel { get; private set; }
        public uint ZTime { get; private set; }
    }
}
