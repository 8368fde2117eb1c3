/*
 * Holds one measurement interval's summary taken from a MeasHistSpartan_t, with accumulated levels
 * turned into decibels. AssignPropertiesFromStruct fills it: it copies the timing and flag fields
 * and derives Leq, SEL, peak, per-detector min/max and time-weighted Leq for every weighting. When
 * the record reports Ln or octave-band support, it also copies the Ln values and builds full- and
 * third-octave spectra through LoadSpectraData. Until that call the arrays hold zeros and
 * IsInitialized is false. Equality and hashing use only the flag, time, sound record number and
 * overload fields, not the level arrays.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Two intervals count as equal when their header fields match, even if their level arrays
    /// differ.
    /// </summary>
    public class SpartanInterval : IEquatable<SpartanInterval>
    {
        #region Meas

        /// <summary>
        /// The whole source struct is kept alongside the converted values.
        /// </summary>
        public MeasHistSpartan_t MeasHist { get; set; }

        #endregion


        #region uSLM.MeasAnyData

        public uint Flags { get; set; }
        public long StartTime { get; set; }
        public float RunTime { get; set; }
        public float PauseTime { get; set; }
        public long EndTime { get; set; }
        public uint SRNumber { get; set; }
        public OverloadSpartan_t Overloads { get; set; }
        #endregion


        #region uSLM.MeasLexanData

        #endregion


        #region uSLM.time_history_levels_t (Spartan stores in floating point)

        /// <summary>
        /// Indexed by weighting; the two-dimensional arrays below are indexed [weighting,
        /// detector].
        /// </summary>
        public float[] Lweq { get; set; } = new float[SpartanConstants.NumWeightings];
        public float[] SEL { get; set; } = new float[SpartanConstants.NumWeightings];
        /// <summary>
        /// These two-dimensional arrays are left out of JSON serialization.
        /// </summary>
        [JsonIgnore] public float[,] Min { get; set; } = new float[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
        [JsonIgnore] public long[,] MinTime { get; set; } = new long[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
        [JsonIgnore] public float[,] Max { get; set; } = new float[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
        [JsonIgnore] public long[,] MaxTime { get; set; } = new long[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
        [JsonIgnore] public float[,] Lwteq { get; set; } = new float[SpartanConstants.NumWeightings, SpartanConstants.NumDetectors];
        public float[] Peak { get; set; } = new float[SpartanConstants.NumWeightings];
        public long[] PeakTime { get; set; } = new long[SpartanConstants.NumWeightings];

        #endregion


        #region uSLM.pea_prof_data_t
        public float[] CurrentProfile { get; set; } = new float[SpartanConstants.ProfileGraphPoints];
        #endregion


        #region uSLM.profile_data_t

        #endregion


        #region uSLM.pb_ln_values_t
        /// <summary>
        /// Holds six entries until it is replaced by the record's Ln array, which then sets the
        /// length.
        /// </summary>
        public float[] LnValues { get; set; } = new float[6];

        #endregion


        #region uSLM.pb_dose_values_t

        #endregion


        #region uSLM.OctaveSpectra (Spartan)

        public ObaData48Bins_t ObaData { get; set; }
        public ObaData48Bins2_t ObaData2 { get; set; }
        public SpectraInfo_t FullOctaveSpectra { get; set; }
        public SpectraInfo_t ThirdOctaveSpectra { get; set; }

        #endregion


        #region Status

        /// <summary>
        /// Set to true only as the last step of AssignPropertiesFromStruct.
        /// </summary>
        public bool IsInitialized { get; set; }

        #endregion


        #region Methods

        /// <summary>
        /// Decibel values for Leq, SEL and each detector's time-weighted Leq are produced only when
        /// RunTime is positive; otherwise they get SlmConstants.InvalidVal so no division by zero
        /// occurs.
        /// </summary>
        public Task AssignPropertiesFromStruct(ISpartanRecord record, MeasHistSpartan_t measHist)
        {
            MeasHist = measHist;
            Flags = measHist.measAnyData.flags;
            StartTime = measHist.measAnyData.starttime;
            RunTime = measHist.measAnyData.runtime;
            PauseTime = measHist.measAnyData.pausetime;
            EndTime = measHist.measAnyData.endtime;
            SRNumber = measHist.measAnyData.sound_record;
            Overloads = measHist.measAnyData.overloads;

            CurrentProfile = measHist.measAnyData.profile;

            var data = measHist.measAnyData.allData;
            // Lweq always uses the linear detector's accumulator, whatever detector the settings
            // select.
            var ft = (int)DetectorSelect.Linear;
            for (var w = 0; w < SpartanConstants.NumWeightings; w++)
            {
                // The accumulated linear level divided by the run time gives the mean, which is
                // then converted to decibels.
                Lweq[w] = RunTime > 0 ? (data[w].detector[ft].level / RunTime).ToDecibels() : SlmConstants.InvalidVal;
                // Peak, Min and Max do not depend on RunTime, so they are converted even when
                // RunTime is zero.
                Peak[w] = data[w].peak.max.ToDecibels();
                PeakTime[w] = data[w].peak.tmax;
                // Both checks are needed: an invalid Lweq stays invalid instead of being offset by
                // the run-time term.
                SEL[w] = Lweq[w] > SlmConstants.InvalidVal && RunTime > 0 ? Lweq[w] + RunTime.ToDecibels() : SlmConstants.InvalidVal;
                for (var d = 0; d < SpartanConstants.NumDetectors; d++)
                {
                    Min[w, d] = data[w].detector[d].min.ToDecibels();
                    MinTime[w, d] = data[w].detector[d].tmin;
                    Max[w, d] = data[w].detector[d].max.ToDecibels();
                    MaxTime[w, d] = data[w].detector[d].tmax;
                    // Each detector's dose accumulator is averaged over the run time in the same
                    // way as Lweq.
                    Lwteq[w, d] = RunTime > 0 ? (data[w].detector[d].dose / RunTime).ToDecibels() : SlmConstants.InvalidVal;
                }
            }
            // When Ln is disabled or its data is missing, LnValues keeps whatever array it already
            // held.
            if (record.IsLnEnabled() && measHist.measLnData.lnData != null)
            {
                LnValues = measHist.measLnData.lnData;
            }

            // Both spectra come from the same 48-bin array; only the bin range taken differs by
            // band.
            if (record.IsObaAvailable() && measHist.measObaData.oba != null)
            {
                // Need octave band data?
                var obaData = new ObaData48Bins_t { oba = measHist.measObaData.oba };
                ObaData = obaData;
                var fullOctaveSpectra = LoadSpectraData(obaData, record.MeasSettings, ObaBandwidth.FullOctave);
                FullOctaveSpectra = fullOctaveSpectra;
                var thirdOctaveSpectra = LoadSpectraData(obaData, record.MeasSettings, ObaBandwidth.ThirdOctave);
                ThirdOctaveSpectra = thirdOctaveSpectra;
            }
            IsInitialized = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The conversion serializes the struct to bytes and reads those bytes back as the other
        /// type, so it relies on the two layouts matching byte for byte.
        /// </summary>
        private ObaData48Bins2_t ConvertObaDataToObaData2(ObaData48Bins_t obaData)
        {
            var data1 = TaldeFen.StructToByteArray(obaData);
            var obaData2 = TaldeFen.ByteArrayToStruct<ObaData48Bins2_t>(data1);
            return obaData2;
        }

        private SpectraInfo_t LoadSpectraData(ObaData48Bins_t obaData, MeasSettingsSpartan_t measSettings, ObaBandwidth band)
        {
            // Full octave uses bins 0 to Num821OctaveBins - 1; third octave skips those bins and
            // takes the next Num821ThirdBins.
            var offset = band == ObaBandwidth.FullOctave ? 0 : SpartanConstants.Num821OctaveBins;
            var count = band == ObaBandwidth.FullOctave ? SpartanConstants.Num821OctaveBins : SpartanConstants.Num821ThirdBins;
            var fw = measSettings.OBAFreqWeight;
            var det = measSettings.OBATimeWeight;
            var spectraData = new SpectraInfo_t
            {
                type = band == ObaBandwidth.FullOctave ? SlmConstants.FullOctave : SlmConstants.ThirdOctave,
                bandWidth = (int)band,
                range = 0,
                overallSpectra = obaData.oba.Skip(offset).Take(count).Select(v=>(v.linear.level / RunTime).ToDecibels(true)).ToArray()
            };
            // Only Impulse, Fast and Slow fill the max and min spectra; any other OBATimeWeight
            // value leaves them at their defaults.
            switch ((DetectorSelect)det)
            {
                case DetectorSelect.Impulse:
                    spectraData.maxSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.impulse.max.ToDecibels(true)).ToArray();
                    spectraData.minSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.impulse.min.ToDecibels(true)).ToArray();
                    break;
                case DetectorSelect.Fast:
                    spectraData.maxSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.fast.max.ToDecibels(true)).ToArray();
                    spectraData.minSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.fast.min.ToDecibels(true)).ToArray();
                    break;
                case DetectorSelect.Slow:
                    spectraData.maxSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.slow.max.ToDecibels(true)).ToArray();
                    spectraData.minSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.slow.min.ToDecibels(true)).ToArray();
                    break;
            }
            return spectraData;
        }

        /// <summary>
        /// Works on the array-indexed bin layout, so the time weighting indexes the detector array
        /// directly instead of choosing a named field.
        /// </summary>
        private SpectraInfo_t LoadSpectraData(ObaData48Bins2_t obaData, MeasSettingsSpartan_t measSettings, ObaBandwidth band)
        {
            var offset = band == ObaBandwidth.FullOctave ? 0 : SpartanConstants.Num821OctaveBins;
            var count = band == ObaBandwidth.FullOctave ? SpartanConstants.Num821OctaveBins : SpartanConstants.Num821ThirdBins;
            var fw = measSettings.OBAFreqWeight;
            var det = (int)measSettings.OBATimeWeight;
            var spectraData = new SpectraInfo_t
            {
                type = band == ObaBandwidth.FullOctave ? SlmConstants.FullOctave : SlmConstants.ThirdOctave,
                bandWidth = (int)band,
                range = 0,
                overallSpectra = obaData.oba.Skip(offset).Take(count).Select(v => (v.detector[(int)DetectorSelect.Linear].level / RunTime).ToDecibels(true)).ToArray()
            };
            // A time weighting outside the detector array's bounds throws
            // IndexOutOfRangeException.
            spectraData.maxSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.detector[det].max.ToDecibels(true)).ToArray();
            spectraData.minSpectra = obaData.oba.Skip(offset).Take(count).Select(v => v.detector[det].min.ToDecibels(true)).ToArray();
            return spectraData;
        }
        #endregion

        #region IEquatable

        /// <summary>
        /// An object of another type becomes null through the as cast and compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as SpartanInterval);
        }
        public bool Equals(SpartanInterval other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // The runtime-type check keeps a subclass instance from equalling a base instance.
            if (GetType() != other.GetType())
                return false;

            // Float fields use Equals, so two NaN run times compare equal, which the == operator
            // on floats would not do.
            return Flags == other.Flags &&
                StartTime == other.StartTime &&
                RunTime.Equals(other.RunTime) &&
                PauseTime.Equals(other.PauseTime) &&
                EndTime == other.EndTime &&
                SRNumber == other.SRNumber &&
                Overloads.Equals(other.Overloads);
        }
        // The GetHashCode method is for validating the referential integrity of a set containing SpartanInterval objects.
        // See https://docs.microsoft.com/en-us/dotnet/csharp/programming-guide/statements-expressions-operators/how-to-define-value-equality-for-a-type
        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                // Flags of zero seed the hash with 1, and each further field is folded in by
                // multiplying by 397 and XOR-ing. The fields match those in Equals, so equal
                // objects hash alike. For example, Flags 0 with every other hash 0 gives 1 * 397 =
                // 397, then 397 * 397 = 157609, and so on with wraparound.
                return ((((((Flags > 0 ? (int)Flags : 1) * 397 ^ StartTime.GetHashCode()) * 397 ^ RunTime.GetHashCode()) * 397 ^ PauseTime.GetHashCode()) * 397 ^ EndTime.GetHashCode()) * 397 ^ SRNumber.GetHashCode()) * 397 ^ Overloads.GetHashCode();
            }
        }
        /// <summary>
        /// The null checks come first so a null left side never calls Equals; two nulls are equal.
        /// </summary>
        public static bool operator ==(SpartanInterval left, SpartanInterval right)
        {
            if (left is null)
            {
                if (right is null)
                {
                    return true;
                }
                // Only the left side is null.
                return false;
            }
            // Equals handles case of null on right side.
            return left.Equals(right);
        }

        public static bool operator !=(SpartanInterval left, SpartanInterval right)
        {
            // Defined through == so the null rules stay the same.
            return !(left == right);
        }

        #endregion
    }
}
