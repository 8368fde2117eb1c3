/*
 * Turns a parsed meter record into JSON and does the dose arithmetic behind it. The file-reading
 * code fills the record by calling the AssignPropertiesFromStruct overloads with each decoded
 * struct. Those calls set the overall data, the dose criteria, the flags and the time-history
 * metric flags. GetModifiedDataJson then reads that state to build overall, dose, summary and
 * exposure sections. Levels are stored as linear energy sums and converted to decibels only when
 * shown. The TWA helpers keep a running average in a Twa_t passed by reference, and CalculateTwa
 * feeds CalculateDose so both share one undefined-value rule.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Builds an object whose only top-level key is "OverallFile", and fills that with
        /// sections: dose (when enabled), overallData, AnyData (not on the 730), summary and
        /// Exposure. The overall data must already be assigned, since every level here is a
        /// detector's linear sum divided by the runtime in seconds.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject GetModifiedDataJson()
        {
            var jRecord = new Newtonsoft.Json.Linq.JObject();
            var jOverallFile = new Newtonsoft.Json.Linq.JObject();
            jRecord["OverallFile"] = jOverallFile;
            // With no detector array, nothing can be derived, so the output carries a placeholder
            // section marked "NA" instead of any levels.
            if (ModOverallData.overallData.detectors == null)
            {
                var emptyOverallData = new Newtonsoft.Json.Linq.JObject();
                jOverallFile["ModOverallData"] = emptyOverallData;
                emptyOverallData["TimeHistRecords"] = "NA";
                // no data to save
                return jRecord;
            }
            var runtime = ModOverallData.runtime;
            // The dose section is built only on a 730 or when the first option word has the Dose
            // flag, and even then only if at least one dose criterion is enabled.
            if (this.MeterType.Is730() || Options.FirstOrDefault(0u).HasFlag(SpartanOption.Dose))
            {
                if (AnyDoseEnabled)
                {
                    var jOverallData1 = GetDoseSummaryAsJson(ModOverallData.overallData, (float)runtime);
                    jOverallFile["dose"] = jOverallData1;
                }
            }

            var jOverallData = new Newtonsoft.Json.Linq.JObject()
            {
                ["StartTime"] = getDateTime(ModOverallData.overallData.startTime),
                ["StopTime"] = getDateTime(ModOverallData.overallData.stopTime),
                ["RunTime"] = TaldeFen.GetFormattedDuration(ModOverallData.runtime, true, false, false)
            };
            // The helper's returned object replaces the local one, so later keys are added to
            // whatever it hands back.
            jOverallData = GetPrePostCalibrationAsJson(jOverallData);
            if (MeterType.Is730())
            {
                // The motion count is a share of the runtime in seconds, for example 360 motion
                // counts over a 3600 s run gives 10.0 percent.
                jOverallData["MotionPerc"] = FormatValue((float)ModOverallData.overallData.overallMotionCount * 100.0f / runtime, 1, 999) ?? "";
            }

            // Detector 0 holds the A-weighted data; its Leq is the linear energy sum divided by
            // the runtime before conversion to decibels.
            var LXeq_index = 0;
            var detectorOverallData = ModOverallData.overallData.detectors[LXeq_index];
            var LAeq = (detectorOverallData.linear.level / (float)runtime).ToDecibels(true);
            jOverallData["LAeq"] = FormatValue(LAeq, 1, 999) ?? "";

            //Peak
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LApk, "LApk", "TApk", ref detectorOverallData.peak, jOverallData);

            //Slow
            InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmin, "LASmin", "TASmin", ref detectorOverallData.slow, jOverallData);
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmax, "LASmax", "TASmax", ref detectorOverallData.slow, jOverallData);

            //Fast
            InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmin, "LAFmin", "TAFmin", ref detectorOverallData.fast, jOverallData);
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmax, "LAFmax", "TAFmax", ref detectorOverallData.fast, jOverallData);

            //Impulse
            InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImin, "LAImin", "TAImin", ref detectorOverallData.impulse, jOverallData);
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImax, "LAImax", "TAImax", ref detectorOverallData.impulse, jOverallData);

            // The same variable is reused for detector 1, so the C-weighted calls below read the C
            // detector's peak, slow, fast and impulse records.
            LXeq_index = 1;
            detectorOverallData = ModOverallData.overallData.detectors[LXeq_index];
            var LCeq = (detectorOverallData.linear.level / (float)runtime).ToDecibels(true);
            jOverallData["LCeq"] = FormatValue(LCeq, 1, 999) ?? "";

            //Peak
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCpk, "LCpk", "TCpk", ref detectorOverallData.peak, jOverallData);

            //Slow
            InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmin, "LCSmin", "TCSmin", ref detectorOverallData.slow, jOverallData);
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmax, "LCSmax", "TCSmax", ref detectorOverallData.slow, jOverallData);

            //Fast
            InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmin, "LCFmin", "TCFmin", ref detectorOverallData.fast, jOverallData);
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmax, "LCFmax", "TCFmax", ref detectorOverallData.fast, jOverallData);

            //Impulse
            InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImin, "LCImin", "TCImin", ref detectorOverallData.impulse, jOverallData);
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImax, "LCImax", "TCImax", ref detectorOverallData.impulse, jOverallData);

            //C-A Difference
            jOverallData["LC-A"] = FormatValue(LCeq - LAeq, 1, 999) ?? "";

            // Only non-730 meters read detector 2 for LZeq. The Z metric calls below use the
            // second flag word, TimeHistoryMetricFlags_B2, except for LZpk.
            if (!MeterType.Is730())
            {
                LXeq_index = 2;
                detectorOverallData = ModOverallData.overallData.detectors[LXeq_index];
                var LZeq = (detectorOverallData.linear.level / (float)runtime).ToDecibels(true);
                jOverallData["LZeq"] = FormatValue(LZeq, 1, 999) ?? "";
            }

            //Peak
            InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LZpk, "LZpk", "TZpk", ref detectorOverallData.peak, jOverallData);

            //Slow
            InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmin, "LZSmin", "TZSmin", ref detectorOverallData.slow, jOverallData);
            InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmax, "LZSmax", "TZSmax", ref detectorOverallData.slow, jOverallData);

            //Fast
            InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmin, "LZFmin", "TZFmin", ref detectorOverallData.fast, jOverallData);
            InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmax, "LZFmax", "TZFmax", ref detectorOverallData.fast, jOverallData);

            //Impulse
            InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImin, "LZImin", "TZImin", ref detectorOverallData.impulse, jOverallData);
            InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImax, "LZImax", "TZImax", ref detectorOverallData.impulse, jOverallData);

            var overloadCount = ModOverallData.overallData.overloadCount;
            jOverallData["OverloadCount"] = FormatValue(overloadCount, 1, 999) ?? "";

            jOverallFile["overallData"] = jOverallData;
            // AnyData is built from the overall object as filled so far, so it must come after
            // every level key above has been set.
            if (!MeterType.Is730())
            {
                var jAnyData = GetAnyDataAsJson(jOverallData, true);
                jOverallFile["AnyData"] = jAnyData;
            }
            var jSummary = GetOverallSummaryAsJson(ModOverallData.overallData, ModOverallData.runtime);
            jOverallFile["summary"] = jSummary;

            // The selected frequency weighting is cast straight to a detector index, so the
            // weighting's value must line up with the detector order A, C, Z.
            var freqWeightedNdx = (int)FreqWeighting;
            var freqWeightedLeq = ModOverallData.overallData.detectors[freqWeightedNdx].linear.level / (float)runtime;
            var exposureLevel = freqWeightedLeq.ToDecibels(false);

            // SEL adds the decibel value of the runtime to the weighted Leq, so it grows with the
            // length of the run. A zero runtime yields 0, which is then shown as "---".
            var SEL = runtime > 0 ? exposureLevel + ((float)runtime).ToDecibels(false) : 0;
            var vSEL = SEL > 0 ? FormatValue(SEL, 1, 999) ?? "" : "---";
            jOverallData["SEL"] = vSEL;
            // Exposure in Pa²s is the mean linear level times the squared reference pressure
            // constant times the runtime in seconds. Zero or negative results are shown as "---".
            var E = runtime > 0 ? (freqWeightedLeq * SlmConstants.TwentyMicroPaSquared) * runtime : 0;
            var vE = E > 0 ? FormatValue(E, 1, 0) ?? "" : "---";
            jOverallData["E (Pa2s)"] = vE;
            // The 8-hour and 40-hour figures scale the same mean by a fixed number of seconds
            // rather than by the runtime. They therefore project the measured average onto a
            // standard period of that length.
            var E8 = runtime > 0 ? (freqWeightedLeq * SlmConstants.TwentyMicroPaSquared) * SlmConstants.SecondsPer8Hours : 0;
            var vE8 = E8 > 0 ? FormatValue(E8, 1, 0) ?? "" : "---";
            jOverallData["E8 (Pa2s)"] = vE8;
            var E40 = runtime > 0 ? (freqWeightedLeq * SlmConstants.TwentyMicroPaSquared) * SlmConstants.SecondsPer40Hours : 0;
            var vE40 = E40 > 0 ? FormatValue(E40, 1, 0) ?? "" : "---";
            jOverallData["E40 (Pa2s)"] = vE40;
            // The Pa²h values are the same energies with the seconds divided by SecondsPerHour, so
            // a 7200 s run gives an hour factor of 2.
            var Eh = runtime > 0 ? freqWeightedLeq * SlmConstants.TwentyMicroPaSquared * runtime / SlmConstants.SecondsPerHour : 0;
            var vEh = Eh > 0 ? FormatValue(Eh, 1, 0) ?? "" : "---";
            jOverallData["E (Pa2h)"] = vEh;
            var E8h = runtime > 0 ? (freqWeightedLeq * SlmConstants.TwentyMicroPaSquared) * ((float)SlmConstants.SecondsPer8Hours / SlmConstants.SecondsPerHour) : 0;
            var vE8h = E8h > 0 ? FormatValue(E8h, 1, 0) ?? "" : "---";
            jOverallData["E8 (Pa2h)"] = vE8h;
            var E40h = runtime > 0 ? (freqWeightedLeq * SlmConstants.TwentyMicroPaSquared) * ((float)SlmConstants.SecondsPer40Hours / SlmConstants.SecondsPerHour) : 0;
            var vE40h = E40h > 0 ? FormatValue(E40h, 1, 0) ?? "" : "---";
            jOverallData["E40 (Pa2h)"] = vE40h;

            // The exposure section copies the values already stored in the overall object under
            // new keys. Those keys carry the frequency weighting's enum name, so both sections
            // always show the same numbers.
            var jExposureData = new Newtonsoft.Json.Linq.JObject()
            {
                [$"SEL{FreqWeighting}"] = jOverallData["SEL"],
                [$"E{FreqWeighting} (Pa²s)"] = jOverallData["E (Pa2s)"],
                [$"E{FreqWeighting},8h (Pa²s)"] = jOverallData["E8 (Pa2s)"],
                [$"E{FreqWeighting},40h (Pa²s)"] = jOverallData["E40 (Pa2s)"],
                [$"E{FreqWeighting} (Pa²h)"] = jOverallData["E (Pa2h)"],
                [$"E{FreqWeighting},8h (Pa²h)"] = jOverallData["E8 (Pa2h)"],
                [$"E{FreqWeighting},40h (Pa²h)"] = jOverallData["E40 (Pa2h)"]
            };
            jOverallFile["Exposure"] = jExposureData;
            return jRecord;
        }

        /// <summary>
        /// Returns one slice of the session log as a JSON array under "SessionLog", and attaches
        /// any matching note to each entry. The default numRecords of -1 means everything from
        /// start to the end.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject GetSessionLogRecords(int start = 0, int numRecords = -1)
        {
            var jRecord = new Newtonsoft.Json.Linq.JObject();

            // A null log or a negative start yields an empty object with no "SessionLog" key.
            if (SessionLog != null && 0 <= start)
            {
                var nrec = SessionLog.Count - start;
                // The requested count is used only if it is positive and fits. For example, with
                // 10 entries and start 4, a request for 3 returns 3, while a request for 10 or for
                // -1 returns the remaining 6.
                if (0 < numRecords && numRecords <= nrec)
                {
                    nrec = numRecords;
                }
                var subrange = SessionLog.Skip(start).Take(nrec);
                var sublist = subrange.ToList();
                var jsublist = Newtonsoft.Json.Linq.JArray.FromObject(sublist);
                // The index starts at start rather than zero so it matches the note keys for the
                // whole log. Entries 4, 5 and 6 look up notes 4, 5 and 6.
                uint ndx = (uint)start;
                foreach (var entry in jsublist)
                {
                    // Note keys count from the start of the whole log, not from zero within the
                    // returned slice.
                    if (SessionLogNotes != null && SessionLogNotes.TryGetValue(ndx, out var note))
                    {
                        entry["Note"] = note;
                    }
                    ++ndx;
                }
                jRecord["SessionLog"] = jsublist;
            }
            return jRecord;
        }

        public override string GetMicrophoneInfo()
        {
            return SysSettings.MicModel;
        }

        public override void SetPreampName()
        {
            // The name is looked up from the meter type and the preamp type in the overall data.
            // The overall data must therefore be assigned before this is called.
            var preampName = SlmLegacy.GetPreampName(MeterType, OverallData.preampType, false);
            NFPreampType = OverallData.preampType;
            PreampName = preampName;
        }

        public override Calibration GetPreCalData(bool skipSessionLog = false)
        {
            // The scale is 10 raised to minus the sensitivity over 20. A sensitivity of -26 dB
            // gives 10^1.3, about 19.95. The deviation is written both as the offset and as the
            // deviation.
            var cal = new Calibration
            {
                CalibrationType = CalibrationType.Normal,
                CalibrationDate = PreCal.date,
                SessionLog = false,
                CalibrationOffset = PreCal.deviation,
                CalibrationScale = (float)Math.Pow(10, (double)(-PreCal.sensitivity / 20f)),
                CalibrationLevel = PreCal.cal_level,
                Deviation = PreCal.deviation
            };
            return cal;
        }

        /// <summary>
        /// Timestamps are formatted with a fixed year-month-day pattern and a 24-hour clock,
        /// independent of culture.
        /// </summary>
        public string getDateTime(uint t)
        {
            return TaldeFen.GetFormattedDateTime(t, "yyyy-MM-dd HH:mm:ss");
        }

        public string getDate(uint t)
        {
            return TaldeFen.GetFormattedDate(t, "yyyy-MM-dd");
        }

        public string getAutoStoreInterval(ContModeInterval_t t)
        {
            return t.GetLocalizedDisplayString(true, DisplayStringType.DisplayString);
        }
        public string getHHMMSSDuration(uint t)
        {
            return TaldeFen.GetFormattedDuration(t, false, false, false);
        }

        public string getHHMMSS(uint t)
        {
            return TaldeFen.GetFormattedTime(t, "HHH:mm:ss");
        }

        public string getHHMMSS(double t)
        {
            return TaldeFen.GetFormattedTimeMs(t, 0, "HHH:mm:ss.f");
        }

        /// <summary>
        /// Converts seconds to hours with one decimal. For example, 5400 s gives "1.5 Hours".
        /// </summary>
        public string getHours(uint t)
        {
            var time = new TimeSpan((long)t * TimeSpan.TicksPerSecond);
            return $"{time.TotalHours:0.0} Hours";
        }

        public float GetExchangeRateConstant(SpartanExchangeRate exchangeRate)
        {
            var ndx = exchangeRate.GetIndex();
            // Any index outside the constant table falls back to entry 0 instead of throwing.
            ndx = ndx >= 0 && ndx < SlmConstants.ExchangeRateConstant.Length ? ndx : 0;
            return SlmConstants.ExchangeRateConstant[ndx];
        }

        public float getQ(ExchangeRateId_t ExchangeRateId)
        {
            // Unknown exchange rate IDs get the same 10.0 as the offset ID.
            var Q = ExchangeRateId switch
            {
                ExchangeRateId_t.offset => 10.0f,
                ExchangeRateId_t.dose_ex_rate_4dB => 13.2877f,
                ExchangeRateId_t.dose_ex_rate_5dB => 16.60964f,
                ExchangeRateId_t.dose_ex_rate_6dB => 20.0f,
                _ => 10.0f,
            };

            return Q;
        }

        /// <summary>
        /// Takes one one-second sample out of a running TWA average, the reverse of addTwaSample.
        /// The sample is subtracted only when it passes the threshold, but the time always shrinks
        /// by one.
        /// </summary>
        public void removeTwaSample(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate)
        {
            float Q;
            var level = In.ToLinearSquared();

            // Rates 3 and any unlisted value share Q = 1. The other rates use the smaller powers
            // listed, which the level is raised to before averaging.
            switch (ExchangeRate)
            {
                case 3:
                default:
                    Q = 1.0f;
                    break;
                case 4:
                    Q = 0.752575f;
                    break;
                case 5:
                    Q = 0.60206f;
                    break;
                case 6:
                    Q = 0.5f;
                    break;
            }

            // A positive threshold in dB becomes a power ratio, since exp(0.23025851·T) equals
            // 10^(T/10). For example, 80 dB becomes 1e8. A threshold of zero or below is left as
            // it is and compared directly.
            if (Threshold > 0.0f)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            if (level >= Threshold)
            {
                // The stored average is raised to the power Q and multiplied by the time to
                // recover the summed energy. The sample's own term is then subtracted, the result
                // is divided back by the time and the Q-th root is taken again.
                var twa = Math.Exp((Math.Log(pTwa.level) * Q)) * pTwa.time;
                twa -= Math.Exp(Q * Math.Log(level));
                pTwa.level = (float)(twa / pTwa.time);
                pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / (double)Q);
            }

            // The time counter goes down even for samples below the threshold, so those seconds
            // still count as quiet time in the average.
            pTwa.time--;
        }

        /// <summary>
        /// Adds one one-second sample to a running TWA average. It uses the same Q selection and
        /// threshold conversion as removeTwaSample.
        /// </summary>
        public void addTwaSample(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate)
        {
            float Q;
            var level = In.ToLinearSquared();

            switch (ExchangeRate)
            {
                case 3:
                default:
                    Q = 1.0f;
                    break;
                case 4:
                    Q = 0.752575f;
                    break;
                case 5:
                    Q = 0.60206f;
                    break;
                case 6:
                    Q = 0.5f;
                    break;
            }

            if (Threshold > 0.0f)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            if (level >= Threshold)
            {
                // The old sum covers pTwa.time samples. Adding the new term and dividing by time +
                // 1 gives the new mean. For example, a mean of 4 over 3 s plus a term of 8 gives
                // (12 + 8) / 4 = 5.
                var twa = Math.Exp((Math.Log(pTwa.level) * Q)) * pTwa.time;
                twa += Math.Exp(Q * Math.Log(level));
                pTwa.level = (float)(twa / (pTwa.time + 1));
                pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / (double)Q);
            }
            // The time counter always goes up, even for samples below the threshold, so every
            // second counts in the average.
            pTwa.time++;
        }

        /// <summary>
        /// Accumulates the weighted energy for a span of period seconds. The energy is an integer
        /// split across two 32-bit fields, and the average is rebuilt from that split total rather
        /// than by running a mean.
        /// </summary>
        public void addTwaSampleAccum(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate, float period = 1.0f)
        {
            float Q;
            var level = In.ToLinearSquared();

            switch (ExchangeRate)
            {
                case 3:
                default:
                    Q = 1.0f;
                    break;
                case 4:
                    Q = 0.752575f;
                    break;
                case 5:
                    Q = 0.60206f;
                    break;
                case 6:
                    Q = 0.5f;
                    break;
            }

            if (Threshold > 0.0f)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }
            // The count advances by the number of overall updates in the span, and the time by the
            // span in seconds, whether or not the threshold is met.
            pTwa.count += (int)(SpartanConstants.OverallUpdatesPerSec * period);
            pTwa.time += period;

            if (level >= Threshold)
            {
                // The weighted term times the period is truncated to an integer. Its low 32 bits
                // go into dosefract and its high bits into dose.
                var accum = (ulong)(Math.Exp(Q * Math.Log(level)) * (double)period);
                pTwa.dosefract += (uint)accum;
                pTwa.dose += (uint)(accum >> 32);
            }

            // The high and low words are rejoined as dose·2^32 + dosefract, divided by the elapsed
            // time and brought back from the Q power.
            var twa = ((double)(0x100000000) * pTwa.dose) + pTwa.dosefract;
            pTwa.level = (float)(twa / pTwa.time);

            pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / (double)Q);
        }

        public float GetDose()
        {
            return GetDose(0);
        }

        /// <summary>
        /// Reads criterion ndx and the matching Twa entry, then passes the averaged level in dB,
        /// its time and the criterion values to CalculateDose. The dose stays 0 when the overall
        /// data has no TWA array or when ndx is out of range.
        /// </summary>
        public float GetDose(int ndx)
        {
            float dose = 0;
            try
            {
                var critTime = DoseCriteria[ndx].CriterionTime * SlmConstants.SecondsPerHour;
                var critLevel = DoseCriteria[ndx].CriterionLevel;
                var exchangeRateIndex = DoseCriteria[ndx].ExchangeRate.GetIndex();
                var exchangeRate = SlmConstants.ExchangeRateConstant[exchangeRateIndex];
                if (OverallData.twa != null)
                {
                    var lavg = Twa[ndx].level.ToDecibels(false);
                    var runtime = Twa[ndx].time;
                    dose = CalculateDose(lavg, runtime, critTime, exchangeRate, critLevel);
                }
            }
            catch (IndexOutOfRangeException ex)
            {
                ex.ToFullExceptionString(int.MaxValue);
            }
            return dose;
        }

        public float GetDoseLeq()
        {
            return GetDoseLeq(0);
        }

        /// <summary>
        /// Uses the criterion's own frequency weighting as the detector index, not the record-wide
        /// one. A zero runtime returns 0 instead of dividing.
        /// </summary>
        public float GetDoseLeq(int ndx)
        {
            var freqWeightedNdx = (int)DoseCriteria[ndx].FreqWeighting;
            var freqWeightedLevel = OverallData.detectors[freqWeightedNdx].linear.level;
            if (RunTimeSeconds == 0) return 0;
            var exposureLevel = (freqWeightedLevel / RunTimeSeconds).ToDecibels(true);
            return exposureLevel;
        }

        public string GetFormattedLepd(float spl, float runTime, float critTime, int precision = 1)
        {
            var d = CalculateLepd(spl, runTime, critTime);
            return FormatValue(d, precision, 999) ?? "";
        }

        /// <summary>
        /// Returns the undefined value unless both times are positive. Otherwise it adds the
        /// decibel value of the run-to-criterion time ratio to the level.
        /// </summary>
        public float CalculateLepd(float spl, float runTime, float critTime)
        {
            if (!(runTime > 0 && critTime > 0))
                return _undefinedValue;
            var lepd = spl + (runTime / critTime).ToDecibels(false);
            return lepd;
        }

        public string GetFormattedTwa(float lavg, float runTime, float critTime, float exConst, int precision = 1)
        {
            var twa = CalculateTwa(lavg, runTime, critTime, exConst);
            return FormatValue(twa, precision, 999) ?? "";
        }

        /// <summary>
        /// Normalises the average to the criterion time. With lavg 85, a 4 h run against an 8 h
        /// criterion and exConst 10, the result is 85 + 10·log10(0.5), about 82.
        /// </summary>
        public float CalculateTwa(float lavg, float runTime, float critTime, float exConst)
        {
            if (!(runTime > 0 && critTime > 0))
                return _undefinedValue;
            var twa = lavg + exConst * (float)Math.Log10(runTime / critTime);
            return twa;
        }

        public string GetFormattedDose(float lavg, float runTime, float critTime, float exConst, float critLevel, int precision = 1)
        {
            var dose = CalculateDose(lavg, runTime, critTime, exConst, critLevel);
            return FormatValue(dose, precision, 999) ?? "";
        }

        /// <summary>
        /// The dose is 100 times 10 to the power of the TWA's excess over the criterion level,
        /// divided by exConst. A TWA equal to the criterion gives 100. A TWA 3 dB above it with
        /// exConst 10 gives about 199.5.
        /// </summary>
        public float CalculateDose(float lavg, float runTime, float critTime, float exConst, float critLevel)
        {
            var twa = CalculateTwa(lavg, runTime, critTime, exConst);
            // To use the above function and not waste redundant computation,
            //   we use the value of twa explicitly later on
            if (!(twa > 0 && exConst > 0 && critLevel > 0))
                return _undefinedValue;
            var dose = 100 * Math.Pow(10, (twa - critLevel) / exConst);
            return (float) dose;
        }

        public string GetFormattedProjectedDose(float lavg, float shiftTime, float critTime, float exConst, float critLevel, int precision = 1)
        {
            var projectedDose = CalculateProjectedDose(lavg, shiftTime, critTime, exConst, critLevel);
            return FormatValue(projectedDose, precision, 999) ?? "";
        }

        /// <summary>
        /// Scales the current average to the shift length with no runtime involved. With lavg equal
        /// to the criterion and a shift of half the criterion time, the result is 50. A
        /// non-positive criterion time or exConst returns 0 instead of the undefined value.
        /// </summary>
        public float CalculateProjectedDose(float lavg, float shiftTime, float critTime, float exConst, float critLevel)
        {
            if (!(critTime > 0 && exConst > 0))
                return 0;
            var projectedDose = 100 * (shiftTime / critTime) * Math.Pow(10, (lavg - critLevel) / exConst);
            return (float)projectedDose;
        }

        /// <summary>
        /// Maps a level to a histogram bin. Levels below the lower bound go to UnderBin, and levels
        /// at or above the upper bound go to OverBin. Levels in range start at bin 1. For example,
        /// with a lower bound of 20 and 10 bins per dB, a level of 35.27 gives bin 153. Without a
        /// read configuration, the default constants are used.
        /// </summary>
        public int GetLnBinFromLevel(float level)
        {
            var LnStatConfig = this.LnStatConfig ?? new LnStatConfig(SpartanConstants.LnBinsPerdB, SpartanConstants.LnLowerdB, SpartanConstants.LnUpperdB);
            if (level < LnStatConfig.LowerdB)
            {
                return LnStatConfig.UnderBin;
            }
            if (level >= LnStatConfig.UpperdB)
            {
                return LnStatConfig.OverBin;
            }
            return (int)((level - LnStatConfig.LowerdB) * LnStatConfig.BinsPerdB) + 1;
        }

        public void AssignPropertiesFromStruct(DeviceInfoSpartan_t deviceInfo)
        {
            DeviceInfo = deviceInfo;
            // Null strings from the device become empty strings, so later comparisons and Contains
            // calls do not see null.
            SerialNumber = deviceInfo.SerialNumber ?? string.Empty;
            // An empty model defaults to the 730 model name, and the meter type is derived from
            // the resulting model string.
            Model = string.IsNullOrEmpty(deviceInfo.Model) ? SlmConstants.ModelName730 : deviceInfo.Model;
            this.MeterType = TaldeFen.GetMeterTypeFromModel(Model);
            HwVersion = deviceInfo.HWVersion ?? string.Empty;
            FwVersion = deviceInfo.FWVersion ?? string.Empty;
            Manufacturer = deviceInfo.Manufacturer ?? string.Empty;
            
            // With no stored manufacturer, the presence of an "A" in the firmware version chooses
            // between the two fixed manufacturer names.
            if (string.IsNullOrEmpty(Manufacturer))
            {
                // manufacturer is chosen based on checking for an A in the fw version string
                Manufacturer = FwVersion.Contains("A") ? "SOLVAVEX" : "BrireTo";
            }
            
            FwDateTime = deviceInfo.FWDate;
            SequenceId = deviceInfo.SequenceId;
            if (IsOptionsValid)
            {
                //Force NF to use the options found in read file options
                PurOptions = Options[0];
            }
        }

        public void AssignPropertiesFromStruct(SysSettingsSpartan_t sysSettings)
        {
            SysSettings = sysSettings;
        }

        /// <summary>
        /// Copies the measurement settings into typed properties, mostly by enum casts and PROP_ON
        /// checks. All four dose criteria are rebuilt first, because the AnyDose flags below are
        /// derived from them and GetModifiedDataJson reads AnyDoseEnabled.
        /// </summary>
        public void AssignPropertiesFromStruct(MeasSettingsSpartan_t m)
        {
            MeasSettings = m;
            FreqWeighting = (SpartanWeighting)m.FrequencyWeighting;
            TimeWeighting = (DetectorSelect)m.TimeWeighting;
            PeakWeighting = (SpartanWeighting)m.PeakWeighting;
            DoseCriteria[0] = GetDoseCriteria(m.Dos1Enable, m.Dos1ConfigSelect, m.Dos1Mode, m.Dos1Title, m.Dos1FrequencyWeighting, m.Dos1TimeWeighting, m.Dos1PeakWeighting, m.Dos1ExchangeRate, m.Dos1ThresholdEnable, m.Dos1ThresholdLevel, m.Dos1CriterionLevel, m.Dos1CriterionTime, m.Dos1ShiftTime);
            DoseCriteria[1] = GetDoseCriteria(m.Dos2Enable, m.Dos2ConfigSelect, m.Dos2Mode, m.Dos2Title, m.Dos2FrequencyWeighting, m.Dos2TimeWeighting, m.Dos2PeakWeighting, m.Dos2ExchangeRate, m.Dos2ThresholdEnable, m.Dos2ThresholdLevel, m.Dos2CriterionLevel, m.Dos2CriterionTime, m.Dos2ShiftTime);
            DoseCriteria[2] = GetDoseCriteria(m.Dos3Enable, m.Dos3ConfigSelect, m.Dos3Mode, m.Dos3Title, m.Dos3FrequencyWeighting, m.Dos3TimeWeighting, m.Dos3PeakWeighting, m.Dos3ExchangeRate, m.Dos3ThresholdEnable, m.Dos3ThresholdLevel, m.Dos3CriterionLevel, m.Dos3CriterionTime, m.Dos3ShiftTime);
            DoseCriteria[3] = GetDoseCriteria(m.Dos4Enable, m.Dos4ConfigSelect, m.Dos4Mode, m.Dos4Title, m.Dos4FrequencyWeighting, m.Dos4TimeWeighting, m.Dos4PeakWeighting, m.Dos4ExchangeRate, m.Dos4ThresholdEnable, m.Dos4ThresholdLevel, m.Dos4CriterionLevel, m.Dos4CriterionTime, m.Dos4ShiftTime);
            // Each flag counts only enabled criteria; a disabled criterion in Dose or Iso mode
            // does not set the mode flags.
            AnyDoseEnabled = DoseCriteria.Any(d => d.Enabled);
            AnyDoseModeDose = DoseCriteria.Any(d => d.Enabled && d.Mode == DoseMode.Dose);
            AnyDoseModeIso = DoseCriteria.Any(d => d.Enabled && d.Mode == DoseMode.Iso);
            DoseAlarm[0] = new AlarmConfig_t { Enabled = IsOn(m.Alarm1Enable), LEDIndicator = IsOn(m.Alarm1LEDIndicator), Source = (AlarmSource)m.Alarm1Source, ActionLevel = m.Alarm1ActionLevel, LimitLevel = m.Alarm1LimitLevel };
            DoseAlarm[1] = new AlarmConfig_t { Enabled = IsOn(m.Alarm2Enable), LEDIndicator = IsOn(m.Alarm2LEDIndicator), Source = (AlarmSource)m.Alarm2Source, ActionLevel = m.Alarm2ActionLevel, LimitLevel = m.Alarm2_LimitLevel };
            TimeHistoryEnabled = IsOn(m.TimeHistoryEnable);
            TimeHistoryObaEnabled = IsOn(m.TimeHistOBAEnable);
            TimeHistoryPeriod = m.TimeHistoryPeriod;
            LegacyTimeHistoryFlags = m.TimeHistoryFlags;
            TimeHistoryMinMax = (MinMax)m.TimeHistMinMax;
            ObaEnabled = m.OBAEnable != PropObaSetting_t.PROP_OFF;
            ObaFreqWeighting = (SpartanWeighting)m.OBAFreqWeight;
            ObaTimeWeighting = (DetectorSelect)m.OBATimeWeight;
            EventSoundEnabled = IsOn(m.EventSoundRecEnable);
            SoundRecTriggerSource = m.SoundRecTrigSrc;
            SoundRecTriggerLevel = m.SoundRecTrigLvl;
            SoundRecMinInterval = m.SoundRecMinInterval;
            SoundRecEventPeriod = m.SoundRecEventPeriod;
            SoundRecPreEventPeriod = m.SoundRecPreEventPeriod;
            SoundRecSampleRate = m.SoundRecSampleRate;
            SoundRecFormat = m.SoundRecFormat;
            SPL1 = m.SPL1;
            SPL2 = m.SPL2;
            Peak1 = m.Peak1;
            Peak2 = m.Peak2;
            Peak3 = m.Peak3;
            AutoCalEnabled = IsOn(m.AutoCalEnable);
            CalCheckEnabled = IsOn(m.CalCheckEnable);
            CalCheckTime = m.CalCheckTime;
            TimerMode = (TimerMode)m.TimerMode;
            TimerStartDate = m.TimerStartDate;
            TimerStopDate = m.TimerStopDate;
            Timer1StartTime = m.Timer1StartTime;
            Timer1StopTime = m.Timer1StopTime;
            Timer2Enabled = IsOn(m.Timer2Enable);
            Timer2StartTime = m.Timer2StartTime;
            Timer2StopTime = m.Timer2StopTime;
            Timer3Enabled = IsOn(m.Timer3Enable);
            Timer3StartTime = m.Timer3StartTime;
            Timer3StopTime = m.Timer3StopTime;
            TimedStopDuration = m.TimedStopDuration;
            DailyTimerMerged = IsOn(m.DailyTimerMerge);
            ContinuousInterval = (ContinuousModeInterval)m.ContModeInterval;
            IntervalTimeSynced = IsOn(m.IntervalTimeSync);
            DayTime = m.DayTime;
            EveningTime = m.EveningTime;
            EveningPenalty = m.EveningPenalty;
            NightTime = m.NightTime;
            NightPenalty = m.NightPenalty;
            LnEnabled = IsOn(m.LNEnable);
            // The six percentile settings are gathered into one array in order, so
            // LnPercentiles[0] is LNPerc1.
            LnPercentiles = new[] { m.LNPerc1, m.LNPerc2, m.LNPerc3, m.LNPerc4, m.LNPerc5, m.LNPerc6 };
            LnFreqWeighting = (SpartanWeighting)m.LNFrequencyWeighting;
            LnTimeWeighting = (DetectorSelect)m.LNTimeWeighting;
            MeasHistEnabled = IsOn(m.MeasHistEnable);
            MeasHistInterval = (uint)m.MeasHistInterval;
            GainEnabled = IsOn(m.GainEnable);
            BackEraseEnabled = IsOn(m.BackEraseEnable);
            // The markers are kept both as an array and as ten separate properties, and both are
            // filled from the same fields.
            Markers = new[] { m.Marker1, m.Marker2, m.Marker3, m.Marker4, m.Marker5, m.Marker6, m.Marker7, m.Marker8, m.Marker9, m.Marker10 };
            Marker1 = m.Marker1;
            Marker2 = m.Marker2;
            Marker3 = m.Marker3;
            Marker4 = m.Marker4;
            Marker5 = m.Marker5;
            Marker6 = m.Marker6;
            Marker7 = m.Marker7;
            Marker8 = m.Marker8;
            Marker9 = m.Marker9;
            Marker10 = m.Marker10;
            // These four words are the flags that GetModifiedDataJson passes to InsertMin and
            // InsertMax. The first two must be set before the export is built.
            TimeHistoryMetricFlags = m.TimeHistFlags1;
            TimeHistoryMetricFlags_B2 = m.TimeHistFlags2;
            TimeHistoryMetricFlags_B3 = m.TimeHistFlags3;
            TimeHistoryMetricFlags_B4 = m.TimeHistFlags4;
        }

        /// <summary>
        /// Serializes the approval info's public properties into a JObject.
        /// </summary>
        private static JObject GetAgencyInfoAsJson(IAgencyApprovalInfo info) => JObject.FromObject(info);

        /// <summary>
        /// Only PROP_ON counts as on; any other value, including undefined ones, reads as off.
        /// </summary>
        private static bool IsOn(PropOnOff_t value) => value == PropOnOff_t.PROP_ON;

        /// <summary>
        /// Turns one dose slot's raw settings into a criterion by casting each enum and testing the
        /// on/off fields. The four Dos1 to Dos4 groups in AssignPropertiesFromStruct each go
        /// through this one path.
        /// </summary>
        private static SpartanDoseCriteria_t GetDoseCriteria(PropOnOff_t enable, int config, DoseMode_t mode, string title,
            FreqWeighting_t freq, DetectorSelect_t time, PeakWeighting_t peak, ExchangeRateId_t exchangeRate,
            PropOnOff_t thresholdEnable, float thresholdLevel, float criterionLevel, int criterionTime, float shiftTime)
        {
            return new SpartanDoseCriteria_t
            {
                Enabled = IsOn(enable),
                Config = (DoseConfig)config,
                Mode = (DoseMode)mode,
                Title = title,
                FreqWeighting = (SpartanWeighting)freq,
                TimeWeighting = (DetectorSelect)time,
                PeakWeighting = (SpartanWeighting)peak,
                ExchangeRate = (SpartanExchangeRate)exchangeRate,
                ThresholdEnabled = IsOn(thresholdEnable),
                ThresholdLevel = thresholdLevel,
                CriterionLevel = criterionLevel,
                CriterionTime = criterionTime,
                ShiftTime = shiftTime
            };
        }

        /// <summary>
        /// Detector 0 is A-weighted, 1 C-weighted and 2 Z-weighted; levels are stored linear and
        /// shown in dB.
        /// </summary>
        public void AssignPropertiesFromStruct(OverallDataSpartan_t overallData)
        {
            // The run count is taken as the runtime in seconds, the same divisor
            // GetModifiedDataJson uses.
            OverallData = overallData;
            StartTimeSeconds = overallData.startTime;
            RunTimeSeconds = overallData.overallCount;
            OverloadCount = overallData.overloadCount;
            OverloadDuration = overallData.overloadDuration;
            MotionCount = overallData.overallMotionCount;
            BumpCount = overallData.overallBumpCount;
            // A null TWA array leaves any earlier Twa value in place, since the field is assigned
            // only when data exists.
            if (overallData.twa != null)
            {
                Twa = overallData.twa;
            }
            var det = overallData.detectors;
            // With fewer than three detectors, the level properties below keep their old values
            // while the counts above are already updated.
            if (det == null || det.Length < 3)
            {
                return;
            }
            // The linear levels are energy sums over the run; divided by the run count as GetModifiedDataJson does.
            var runCount = (float)overallData.overallCount;
            // For example, an A-weighted linear sum of 3.6e13 over a 3600 s run gives a mean of
            // 1e10 before conversion to decibels.
            LAeq = (det[0].linear.level / runCount).ToDecibels();
            LApk = det[0].peak.max.ToDecibels();
            TApk = det[0].peak.tmax;
            LAFmax = det[0].fast.max.ToDecibels();
            // Unlike the Leq values, the impulse level is converted without dividing by the run
            // count.
            LAIeq = det[0].impulse.level.ToDecibels();
            LCeq = (det[1].linear.level / runCount).ToDecibels();
            LCpk = det[1].peak.max.ToDecibels();
            TCpk = det[1].peak.tmax;
            LZeq = (det[2].linear.level / runCount).ToDecibels();
            LZpk = det[2].peak.max.ToDecibels();
            TZpk = det[2].peak.tmax;
            LCminusA = LCeq - LAeq;
            var weighting = (int)FreqWeighting;
            // A weighting value outside 0 to 2 falls back to the A-weighted detector.
            Leq = (det[weighting >= 0 && weighting < 3 ? weighting : 0].linear.level / runCount).ToDecibels();
        }

        /// <summary>
        /// The nine full-octave bins fill the first entries of the 48-bin layout.
        /// </summary>
        public void AssignPropertiesFromStruct(ObaDataSpartan_t obaData)
        {
            // A fresh 48-entry array is always created. When the source array is null, every entry
            // keeps its default value.
            var bins = new ObaData48Bins_t { oba = new DetectorTs_t[48] };
            obaData.oba?.CopyTo(bins.oba, 0);
            ObaData = bins;
        }

        /// <summary>
        /// The file header's version is the version of the overall data that follows it.
        /// </summary>
        public void AssignPropertiesFromStruct(FileInfoHeaderSpartan_t fileHeader)
        {
            OverallDataVer = fileHeader.ver;
        }

        public void AssignPropertiesFromStruct(ObaData48Bins_t obaData)
        {
            ObaData = obaData;
        }

        public void AssignPropertiesFromStruct(ExcdDataSpartan_t excdData)
        {
            ExcdData = excdData;
        }

        public void AssignPropertiesFromStruct(LnDataSpartan_t lnData)
        {
            LnData = lnData;
        }

        public void AssignPropertiesFromStruct(DailyNoise_t dailyNoise)
        {
            DailyNoise = dailyNoise;
        }

        public void AssignPropertiesFromStruct(PTBInfo_t ptbInfo)
        {
            PTBInfo = ptbInfo;
        }

        public void AssignPropertiesFromStruct(LnStatConfig_t lnConfig)
        {
            LnStatConfig = new LnStatConfig(lnConfig);
        }

        public void AssignPropertiesFromStruct(CustomReportSettingsSpartan_t customReport)
        {
            CustomReportSettings = customReport;
        }

        public void AssignPropertiesFromStruct(RaObaResult_t raOba)
        {
            // Reuses an existing room acoustics object when present, so results set by the other
            // room overloads are kept.
            var rooms = Rooms ?? new RoomAcoustics();
            rooms.RaOba = raOba.Oba;
            Rooms = rooms;
        }

        public void AssignPropertiesFromStruct(RaNcResult_t raNc)
        {
            // Each room result overload creates the shared container only if it is missing, then
            // replaces its own part of it.
            Rooms ??= new RoomAcoustics();
            Rooms.Nc = new NoiseCriteria(raNc);
        }

        public void AssignPropertiesFromStruct(RaRcResult_t raRc)
        {
            Rooms ??= new RoomAcoustics();
            Rooms.Rc = new RoomCriteria(raRc);
        }

        public void AssignPropertiesFromStruct(RaNrResult_t raNr)
        {
            Rooms ??= new RoomAcoustics();
            Rooms.Nr = new NoiseRating(raNr);
        }
    }
}
