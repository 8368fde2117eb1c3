using System;
using System.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Reverberation time (RT60) of a legacy SLM record: Schroeder integration of a decay, the
    /// regression slopes over the ISO 3382-2 evaluation ranges, their quality indicators and the
    /// averages of the decays left in the measurement.
    /// </summary>
    public partial class SlmRecord
    {
        // Evaluation ranges below the start of the decay (ISO 3382-2): EDT 0..-10 dB,
        // T20 -5..-25 dB, T30 -5..-35 dB.
        private const float Rt60StartdB = 5f;
        private const float Rt60EdtdB = 10f;
        private const float Rt60T20dB = 25f;
        private const float Rt60T30dB = 35f;

        /// <summary>
        /// Schroeder backward integration of a squared impulse response (samples and noiseFloor in
        /// linear squared units, peak at maxIndex). The decay is integrated from where it meets the
        /// noise floor back to the peak and written in dB, 0 dB at the peak, to schroederSamples;
        /// the band's -5/-25/-35 dB points go to mainPosition's limits and the peak and -10 dB
        /// points to edt_indices. Returns the last integrated sample, -1 when there is no decay.
        /// </summary>
        public int ReverseIntegrationImpulse(ref MeasureRt60 mainPosition, ref DataLimitsEDT_t[] edt_indices, ref float[] schroederSamples, int numSamples, int maxIndex, float maxVal, int band, float noiseFloor, float[] samples)
        {
            numSamples = Math.Min(numSamples, samples?.Length ?? 0);
            if (band < 0 || maxIndex < 0 || maxIndex >= numSamples || maxVal <= noiseFloor)
            {
                return -1;
            }
            if (schroederSamples == null || schroederSamples.Length < numSamples)
            {
                schroederSamples = new float[numSamples];
            }
            if (edt_indices == null || edt_indices.Length <= band)
            {
                Array.Resize(ref edt_indices, Math.Max(band + 1, SlmConstants.ThirdOctaveBins));
            }

            int stop = maxIndex;
            while (stop + 1 < numSamples && samples[stop + 1] > noiseFloor)
            {
                stop++;
            }

            double sum = 0;
            double[] energy = new double[stop + 1];
            for (int i = stop; i >= maxIndex; i--)
            {
                sum += samples[i];
                energy[i] = sum;
            }
            for (int i = 0; i <= stop; i++)
            {
                schroederSamples[i] = i < maxIndex ? 0f : (float)(10.0 * Math.Log10(energy[i] / sum));
            }

            float[] curve = schroederSamples;
            int PointBelow(float dB)
            {
                for (int i = maxIndex; i <= stop; i++)
                {
                    if (curve[i] <= -dB)
                        return i;
                }
                return 0;
            }

            Rt60DataLimits_t limits = new Rt60DataLimits_t
            {
                startPoint = PointBelow(Rt60StartdB),
                twentydBPoint = PointBelow(Rt60T20dB),
                thirtydBPoint = PointBelow(Rt60T30dB),
                stopPoint = stop
            };
            if (mainPosition?.Rt60.stSpl.stLim != null && band < mainPosition.Rt60.stSpl.stLim.Length)
            {
                mainPosition.Rt60.stSpl.stLim[band] = limits;
            }
            edt_indices[band].peak_point = maxIndex;
            edt_indices[band].ten_db_point = PointBelow(Rt60EdtdB);

            return stop;
        }

        /// <summary>
        /// Least-squares lines through a decay curve in dB (one value per RT60 sample period): T20
        /// from the start to the 20 dB point, T30 from the start to the 30 dB point, EDT from the
        /// peak to 10 dB below it. Slopes are in dB/s, decay times (the time for 60 dB) in seconds;
        /// a range the decay does not span leaves its three values 0.
        /// </summary>
        public void rt60_calc_slopes(float[] data, Rt60DataLimits_t decay_indices, ref DataLimitsEDT_t edt_indices, int rt60_method, ref Rt60Data_t rt60_data)
        {
            rt60_data = new Rt60Data_t();
            edt_indices = new DataLimitsEDT_t();
            if (data == null || data.Length == 0)
            {
                return;
            }
            float period = GetRT60SamplePeriod();

            if (Rt60Regression(data, decay_indices.startPoint, decay_indices.twentydBPoint, period, out float slope, out float intercept, out _))
            {
                rt60_data.slopeT20 = slope;
                rt60_data.interceptT20 = intercept;
                rt60_data.decayTimeT20 = Rt60DecayTime(slope);
            }
            if (Rt60Regression(data, decay_indices.startPoint, decay_indices.thirtydBPoint, period, out slope, out intercept, out _))
            {
                rt60_data.slopeT30 = slope;
                rt60_data.interceptT30 = intercept;
                rt60_data.decayTimeT30 = Rt60DecayTime(slope);
            }

            // EDT: the decay starts at the last highest level before the evaluated range
            int last = Math.Min(decay_indices.startPoint > 0 ? decay_indices.startPoint : data.Length - 1, data.Length - 1);
            int peak = 0;
            for (int i = 1; i <= last; i++)
            {
                if (data[i] >= data[peak])
                    peak = i;
            }
            int ten = peak;
            while (ten < data.Length - 1 && data[ten] > data[peak] - Rt60EdtdB)
            {
                ten++;
            }
            edt_indices.peak_point = peak;
            edt_indices.ten_db_point = data[ten] <= data[peak] - Rt60EdtdB ? ten : 0;
            if (Rt60Regression(data, peak, edt_indices.ten_db_point, period, out slope, out intercept, out _))
            {
                rt60_data.slopeEdt = slope;
                rt60_data.interceptEdt = intercept;
                rt60_data.decayTimeEdt = Rt60DecayTime(slope);
            }
        }

        /// <summary>
        /// ISO 3382-2 (annex B) quality indicators of one decay, as fractions: curvature
        /// Cu = T30/T20 - 1 (5 % / 10 % limits), non-linearity ξ = 1 - r² of each regression
        /// (5 ‰ / 10 ‰ limits) and the relative standard error of each slope (SD).
        /// </summary>
        public void CalcQualityIndicators(float[] data, Rt60DataLimits_t limits, Rt60Data_t rt60_data, ref RT60_QI_t quality_indicator)
        {
            quality_indicator = new RT60_QI_t();
            if (rt60_data.decayTimeT20 > 0 && rt60_data.decayTimeT30 > 0)
            {
                quality_indicator.Cu = rt60_data.decayTimeT30 / rt60_data.decayTimeT20 - 1f;
            }
            if (data == null)
            {
                return;
            }
            float period = GetRT60SamplePeriod();
            if (Rt60Regression(data, limits.startPoint, limits.twentydBPoint, period, out _, out _, out float r2))
            {
                quality_indicator.NL_T20 = 1f - r2;
                quality_indicator.SD_T20 = Rt60SlopeError(r2, limits.twentydBPoint - limits.startPoint + 1);
            }
            if (Rt60Regression(data, limits.startPoint, limits.thirtydBPoint, period, out _, out _, out r2))
            {
                quality_indicator.NL_T30 = 1f - r2;
                quality_indicator.SD_T30 = Rt60SlopeError(r2, limits.thirtydBPoint - limits.startPoint + 1);
            }
        }

        /// <summary>
        /// Recalculates the averages of the decays (Events) left in: rec.P1.Rx.Positions[0] over
        /// all positions and Positions[n] for position n; posIndex -1 does every position, else
        /// only that one (and the all-positions average).
        /// </summary>
        public void Rt60CalcData(ISlmRecord rec, int posIndex)
        {
            var rx = rec?.P1?.Rx;
            if (rx == null)
            {
                return;
            }
            var decays = (rec.Events ?? Array.Empty<EventInfo>()).Where(e => e?.T2 != null).ToList();
            int positions = Math.Max((int)rx.T2.Positions, decays.Count == 0 ? 0 : decays.Max(e => (int)e.T2.Position));
            if (rx.Positions == null || rx.Positions.Length < positions + 1)
            {
                var old = rx.Positions ?? Array.Empty<MeasureRt60>();
                rx.Positions = new MeasureRt60[positions + 1];
                Array.Copy(old, rx.Positions, old.Length);
            }

            for (int pos = 0; pos <= positions; pos++)
            {
                if (pos != 0 && posIndex >= 0 && pos != posIndex)
                {
                    continue;
                }
                var members = decays.Where(e => pos == 0 || e.T2.Position == pos).ToList();
                var avg = new MeasureRt60
                {
                    Name = rx.T2.Name,
                    Type = rx.T2.Type,
                    SubType = MeasureSubType.Average,
                    Bandwidth = rx.T2.Bandwidth,
                    Position = (ushort)pos,
                    SampleCount = rx.T2.SampleCount,
                    TotalCount = (uint)members.Count,
                    Positions = (uint)positions
                };
                avg.SetMaxBins();
                avg.Rt60.recType = MeasureSubType.Average;
                var included = members.Where(e => e.T2.IncludeInAvg).Select(e => Rt60SampleOf(e.T2)).ToList();
                avg.AverageCount = (uint)included.Count;
                var rows = avg.Rt60.stAvg.stSam.data;
                for (int row = (int)Rt60RecType.Leq; row < (int)Rt60RecType.Max; row++)
                {
                    for (int bin = 0; bin < avg.MaxBins; bin++)
                    {
                        var values = included.Select(s => s.data[row].sample[bin]).Where(v => v > SlmConstants.InvalidVal).ToList();
                        rows[row].sample[bin] = values.Count > 0 ? values.Average() : 0f;
                    }
                }
                avg.Rt60.stAvg.stSam.includeInAvg = 1;
                avg.Rt60.stAvg.stSam.position = (ushort)pos;
                foreach (var e in decays.Where(e => e.T2.IncludeInAvg && e.T2.Position > 0 && e.T2.Position <= SlmConstants.MaxDecaysPerPosition))
                {
                    if (pos == 0 || e.T2.Position == pos)
                        avg.UpdateDecaysPerPosition(e.T2.Position - 1, 1);
                }
                rx.Positions[pos] = avg;
            }
        }

        /// <summary>
        /// Marks each decay named in the Rt60Decay metadata block as left out or in, then recounts
        /// the decays per position.
        /// </summary>
        public void UpdateDecaysWithMetaData()
        {
            var block = MetaRec?.Rt60DecayBlock?.Decays;
            if (block == null || Events == null)
            {
                return;
            }
            foreach (var info in block)
            {
                var ev = Events.FirstOrDefault(e => e?.T2 != null && e.Id == info.WhichDecay);
                if (ev != null)
                {
                    SetDecayIncluded(ev, !info.Excluded);
                }
            }
            UpdateDecaysPerPositionWithMetaData();
        }

        /// <summary>
        /// Recounts the decays each position has in the average from the decays left in; a record
        /// without stored decays keeps the instrument's counts.
        /// </summary>
        public void UpdateDecaysPerPositionWithMetaData()
        {
            var decays = Events?.Where(e => e?.T2 != null).ToList();
            var counts = P1?.Rx?.T2?.Rt60.stAvg.decaysPerPosition;
            if (decays == null || decays.Count == 0 || counts == null)
            {
                return;
            }
            Array.Clear(counts);
            foreach (var e in decays.Where(e => e.T2.IncludeInAvg))
            {
                if (e.T2.Position > 0 && e.T2.Position <= counts.Length)
                    P1.Rx.T2.UpdateDecaysPerPosition(e.T2.Position - 1, 1);
            }
            P1.Rx.T2.AverageCount = (uint)decays.Count(e => e.T2.IncludeInAvg);
        }

        /// <summary>
        /// Leaves a decay out of the averages or takes it back in, as the JSON asks
        /// ({ "WhichDecay": id, "Excluded": bool }), records it in the Rt60Decay metadata block and
        /// recalculates the averages of its position. Returns the decay, null when there is none.
        /// </summary>
        public EventInfo ExcludeIncludeDecay(JObject decay)
        {
            var info = decay?.ToObject<Rt60DecayInfo>();
            var ev = info == null ? null : Events?.FirstOrDefault(e => e?.T2 != null && e.Id == info.WhichDecay);
            if (ev == null)
            {
                return null;
            }
            SetDecayIncluded(ev, !info.Excluded);

            var block = MetaRec.Rt60DecayBlock ??= new Rt60DecayMetaBlock();
            block.Decays ??= new System.Collections.Generic.List<Rt60DecayInfo>();
            var entry = block.Decays.FirstOrDefault(d => d.WhichDecay == info.WhichDecay);
            if (entry == null)
                block.Decays.Add(info);
            else
                entry.Excluded = info.Excluded;
            MetaRec.IsModified = true;

            UpdateDecaysPerPositionWithMetaData();
            Rt60CalcData(this, ev.T2.Position);
            return ev;
        }

        private static void SetDecayIncluded(EventInfo ev, bool included)
        {
            ev.T2.IncludeInAvg = included;
            ev.T2.Rt60.stSpl.stSam.includeInAvg = (ushort)(included ? 1 : 0);
            ev.T2.Rt60.stAvg.stSam.includeInAvg = (ushort)(included ? 1 : 0);
            ev.T2.QualityIndicatorsSet = false;
        }

        /// <summary>
        /// The rows a measure shows: the average's for an average record, else the sample's (as
        /// MeasureRt60.GetData reads them).
        /// </summary>
        private static Rt60Sample_t Rt60SampleOf(MeasureRt60 t2)
        {
            return t2.Rt60.recType == MeasureSubType.Average ? t2.Rt60.stAvg.stSam : t2.Rt60.stSpl.stSam;
        }

        private static float Rt60DecayTime(float slope)
        {
            return slope < 0 ? -60f / slope : 0f;
        }

        /// <summary>
        /// Relative standard error of a regression slope from its r² and point count.
        /// </summary>
        private static float Rt60SlopeError(float r2, int n)
        {
            return n > 2 && r2 > 0 ? (float)Math.Sqrt((1.0 / r2 - 1.0) / (n - 2)) : 0f;
        }

        /// <summary>
        /// Least-squares line y = slope * t + intercept through data[from..to], t = index * period.
        /// </summary>
        private static bool Rt60Regression(float[] data, int from, int to, float period, out float slope, out float intercept, out float r2)
        {
            slope = intercept = r2 = 0f;
            if (from < 0 || to <= from || to >= data.Length || period <= 0)
            {
                return false;
            }
            int n = to - from + 1;
            double sx = 0, sy = 0, sxx = 0, sxy = 0, syy = 0;
            for (int i = from; i <= to; i++)
            {
                double x = i * (double)period, y = data[i];
                sx += x; sy += y; sxx += x * x; sxy += x * y; syy += y * y;
            }
            double vxx = sxx - sx * sx / n, vxy = sxy - sx * sy / n, vyy = syy - sy * sy / n;
            if (vxx <= 0)
            {
                return false;
            }
            slope = (float)(vxy / vxx);
            intercept = (float)((sy - vxy / vxx * sx) / n);
            r2 = vyy > 0 ? (float)(vxy * vxy / (vxx * vyy)) : 1f;
            return true;
        }

        /// <summary>
        /// Ln from a statistics table whose first entry is not the sample count: the count is
        /// given instead (see GetLn).
        /// </summary>
        public float CalcLn(float val, int samples, int[] table)
        {
            if (table == null || table.Length == 0)
            {
                return SlmConstants.InvalidVal;
            }
            int[] counted = (int[])table.Clone();
            counted[0] = samples;
            return CalcLn(val, counted);
        }

        /// <summary>
        /// A legacy record holds no sound recordings: no entry.
        /// </summary>
        public JObject GetAudioData()
        {
            return new JObject();
        }
    }
}
