/*
 * Wraps an SlmRecord as a report's summary section. Most properties pass straight through to the
 * record, and their setters write back into it, so edits made for the report change the shared
 * record. The constructor loads pre- and post-calibration data once and drops either entry whose
 * type is Unknown. The calibration time and deviation properties then treat a dropped entry as
 * absent. Software is the only value stored here rather than in the record.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen {
    public class SummaryDefinition {
        private SlmRecord model;
        private Calibration _preCal, _postCal;

        public SummaryDefinition(SlmRecord record) {
            model = record;

            _preCal = model.GetPreCalData(false);
            _postCal = model.GetPostCalData();
            // Setting these to null is what the null-conditional reads below rely on to report a
            // missing calibration.
            if (_preCal.CalibrationType == CalibrationType.Unknown)
                _preCal = null;

            if (_postCal.CalibrationType == CalibrationType.Unknown)
                _postCal = null;
        }

        public string MeterFileName {
            get { return model.DataFileName; }

            set { model.DataFileName = value; }
        }

        public string PCFileName {
            get { return model.LdbinFileName; }

            set { model.LdbinFileName = value; }
        }

        public string Model {
            get { return model.Model; }
            set {
                model.Model = value;
            }
        }

        public string SerialNumber {
            get { return model.SerialNumber; }
            set {
                model.SerialNumber = value;
            }
        }

        public string Firmware {
            get { return model.FwVersion; }
            set {
                model.FwVersion = value;
            }
        }

        public string Software { get; set; }

        public string User {
            get { return model.User; }
            set { model.User = value; }
        }

        public string Description {
            get {
                return model.JobDescription;
            }
            set {
                model.JobDescription = value;
            }
        }

        public string Location {
            get { return model.Location; }
            set { model.Location = value; }
        }

        public string Note {
            get { return model.GenInfoNote; }
            set { model.GenInfoNote = value; }
        }

        public double StartTime {
            get { return model.StartTime; }
            // The cast to long truncates any fraction, so 12.9 is stored as 12; the same applies
            // to EndTime, RunTime and PauseTime.
            set { model.StartTime = (long)value; }
        }

        public float Duration {
            get {
                // Adds the record's run and pause times; for example, 3600 and 120 give 3720.
                return model.RunTime + model.PauseTime;
            }
        }

        public double EndTime {
            get { return model.EndTime; }
            set { model.EndTime = (long)value; }
        }

        public double RunTime {
            get { return model.RunTime; }
            set { model.RunTime = (long)value; }
        }

        public double PauseTime {
            get { return model.PauseTime; }
            set { model.PauseTime = (long)value; }
        }

        public double PreCalTime {
            get {
                var calDateTime = _preCal?.GetCalDateTime();
                // Seconds since SlmConstants.Epoch, or 0 when there is no calibration.
                return calDateTime?.Subtract(SlmConstants.Epoch).TotalSeconds ?? 0;
            }
        }

        public double PostCalTime {
            get {
                var calDateTime = _postCal?.GetCalDateTime();
                // Returns 0 when no usable post-calibration exists, as PreCalTime does for the
                // pre-calibration.
                return calDateTime?.Subtract(SlmConstants.Epoch).TotalSeconds ?? 0;
            }
        }

        /// <summary>
        /// Returns NaN unless both calibrations are present. A session-log post-calibration returns
        /// its own offset. Otherwise, when the pre-calibration is not a session log, it returns
        /// post minus pre (for example, 0.3 minus 0.1 gives 0.2). If only the pre-calibration is a
        /// session log, it stays NaN.
        /// </summary>
        public double CalDeviation {
            get {
                var val = double.NaN;

                if (_preCal != null && _postCal != null) {
                    if (_postCal.SessionLog) {
                        val = _postCal.CalibrationOffset;
                    } else if (!_preCal.SessionLog) {
                        val = _postCal.CalibrationOffset - _preCal.CalibrationOffset;
                    }
                }
                return val;
            }
        }
    }

}
