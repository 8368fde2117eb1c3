/*
 * Presents a record's exceedance results for a report: two SPL trigger levels and three peak
 * trigger levels, each with its count and duration. All of these are read straight from the
 * SlmRecord on every access and returned as double. SPLLbl and PeakLbl build the column captions
 * from the record's weighting and detector indices through SlmLegacy.MakeLWeightDetectorString.
 * Both append " > " so the caption reads as a threshold.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {

    public class ExceedancesDefinition {
        /// <summary>
        /// Held by reference and not null-checked, so a null record throws on the first property
        /// read.
        /// </summary>
        private SlmRecord model;
        public ExceedancesDefinition(SlmRecord record) {
            this.model = record;
        }

        public double SPLTrig1Lvl
        {
            get { return this.model.SplTrig1; }
        }
        public double SPLTrig1Count
        {
            get { return this.model.Trig1Count; }
        }
        public double SPLTrig1Duration
        {
            get { return this.model.Trig1Duration; }
        }

        public double SPLTrig2Lvl
        {
            get { return this.model.SplTrig2; }
        }
        public double SPLTrig2Count
        {
            get { return this.model.Trig2Count; }
        }
        public double SPLTrig2Duration
        {
            get { return this.model.Trig2Duration; }
        }

        public double Peak1Lvl
        {
            get { return this.model.PeakTrig1; }
        }
        public double Peak1Count
        {
            get { return this.model.Peak1Count; }
        }
        public double Peak1Duration
        {
            get { return this.model.Peak1Duration; }
        }

        public double Peak2Lvl
        {
            get { return this.model.PeakTrig2; }
        }
        public double Peak2Count
        {
            get { return this.model.Peak2Count; }
        }
        public double Peak2Duration
        {
            get { return this.model.Peak2Duration; }
        }

        public double Peak3Lvl
        {
            get { return this.model.PeakTrig3; }
        }
        public double Peak3Count
        {
            get { return this.model.Peak3Count; }
        }
        public double Peak3Duration
        {
            get { return this.model.Peak3Duration; }
        }

        public string SPLLbl
        {
            get {
                // The SPL caption always uses the RMS weighting together with the detector index.
                return SlmLegacy.MakeLWeightDetectorString((int)this.model.RmsWeightIndex,
                                                            (int)this.model.DetectorIndex) + " > ";

            }
        }

        public string PeakLbl
        {
            get
            {

                // The detector index is passed only when integration is LinearWithPeakDetector;
                // otherwise -1 goes in its place. Unlike MetricsDefinition.PeakLbl, this also
                // passes "pk".
                int detectorNdx =  (this.model.Integration == IntegrationMethod.LinearWithPeakDetector) ? (int)this.model.DetectorIndex : -1;                                          
                return SlmLegacy.MakeLWeightDetectorString((int)this.model.PeakWeightIndex, detectorNdx, "pk") + " > ";
            }
        }

    }
}
