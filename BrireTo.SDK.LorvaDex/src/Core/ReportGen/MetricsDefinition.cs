/*
 * Gathers a record's headline metrics for a report. Most properties read the SlmRecord again on
 * each access. The constructor, however, picks once the RMS level series that matches the record's
 * weighting and detector, and the peak series that matches its peak weighting. The LAS max and min
 * properties convert that stored RMS pick. Label properties build captions with
 * MakeLWeightDetectorString, and ShowLAFTM5 and HasDose tell the report whether to show optional
 * rows.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    using static SlmConvert;

    public class MetricsDefinition {
        /// <summary>
        /// Chosen once in the constructor, so a later change to the record's weighting or detector
        /// index does not re-select it.
        /// </summary>
        private LevelTs_t rms;
        private LevelTs_t peak;

        private SlmRecord model;

        public MetricsDefinition(SlmRecord record) {
            this.model = record;

            rms = GetRMSLevel(record);
            peak = GetPeakLevel(record);
        }

        public double Leq { get { return model.Leq; } }

        public double LAeq { get { return model.LAeq; } }

        public double LCeq { get { return model.LCeq; } }

        /// <summary>
        /// Always uses the A-weighted impulse level, whatever RmsWeightIndex says.
        /// </summary>
        public double LAIeq { get { return model.AnyData.a.impulse.level.ToDecibels(); } }

        public double LAE { get { return model.GetSEL(); } }

        public double SEA { get { return model.SEA; } }

        public double EA { get { return model.GetSE(0); } }

        public double EA8 { get { return model.GetSE(8); } }

        public double EA40 { get { return model.GetSE(40); } }

        public double LAFTM5 { get { return model.LTm5; } }

        public double Lpeak { get { return model.Peak; } }

        public double LpeakmaxTime { get { return model.PeakMaxTime; } }

        /// <summary>
        /// Despite the name, these four follow the record's own weighting and detector: C weighting
        /// with Fast gives the C fast max, min and their times.
        /// </summary>
        public double LASmax { get { return rms.max.ToDecibels(); } }

        public double LASmaxTime { get { return rms.tmax; } }

        public double LASmin { get { return rms.min.ToDecibels(); } }

        public double LASminTime { get { return rms.tmin; } }
        public string LeqLbl {
            get
            {
                // Passes -1 in the detector slot, while SPLLbl passes the record's detector index.
                return SlmLegacy.MakeLWeightDetectorString((int)this.model.RmsWeightIndex,
                                                            -1);
            }
        }
        public string SPLLbl {
            get {
                return SlmLegacy.MakeLWeightDetectorString((int)this.model.RmsWeightIndex,
                                                            (int)this.model.DetectorIndex);

            }
        }

        public string PeakLbl {
            get {

                // The detector index is passed only for LinearWithPeakDetector integration, and -1
                // otherwise. No "pk" suffix is added here.
                int detectorNdx = (this.model.Integration == IntegrationMethod.LinearWithPeakDetector) ? (int)this.model.DetectorIndex : -1;
                return SlmLegacy.MakeLWeightDetectorString((int)this.model.PeakWeightIndex, detectorNdx);
            }
        }

        /// <summary>
        /// Both conditions must hold: a positive TaktMetricEnable and an LTm5 that
        /// SlmLegacy.IsValid accepts.
        /// </summary>
        public bool ShowLAFTM5 { get => model.TaktMetricEnable > 0 && SlmLegacy.IsValid(model.LTm5); }
        /// <summary>
        /// True when the Dose bit is set in the purchased-options mask.
        /// </summary>
        public bool HasDose { get => (model.PurOptions & (uint)PurchasedOption.Dose) != 0; }

        /// <summary>
        /// Selects the weighting first and then the detector; for example, A with Slow returns
        /// AnyData.a.slow. An unknown weighting falls back to a new DetectorTs_t, and an unknown
        /// detector leaves the new LevelTs_t created below.
        /// </summary>
        public LevelTs_t GetRMSLevel(SlmRecord record) {
            var lvl = new LevelTs_t();

            DetectorTs_t detectorTs;
            switch (record.RmsWeightIndex) {
                case WeightingNdx.A:
                    detectorTs = record.AnyData.a;
                    break;
                case WeightingNdx.C:
                    detectorTs = record.AnyData.c;
                    break;
                case WeightingNdx.Z:
                    detectorTs = record.AnyData.z;
                    break;
                default:
                    detectorTs = new DetectorTs_t();
                    break;
            }

            switch (record.DetectorIndex) {
                case DetectorNdx.Fast:
                    lvl = detectorTs.fast;
                    break;
                case DetectorNdx.Slow:
                    lvl = detectorTs.slow;
                    break;
                case DetectorNdx.Impulse:
                    lvl = detectorTs.impulse;
                    break;
            }

            return lvl;
        }

        /// <summary>
        /// Uses the peak weighting index, with the same fallback to a new DetectorTs_t for an
        /// unlisted weighting.
        /// </summary>
        public LevelTs_t GetPeakLevel(SlmRecord record) {

            DetectorTs_t detectorTs;
            switch (record.PeakWeightIndex) {
                case WeightingNdx.A:
                    detectorTs = record.AnyData.a;
                    break;
                case WeightingNdx.C:
                    detectorTs = record.AnyData.c;
                    break;
                case WeightingNdx.Z:
                    detectorTs = record.AnyData.z;
                    break;

                default:
                    detectorTs = new DetectorTs_t();
                    break;
            }
            return detectorTs.peak;
        }
    }
}
