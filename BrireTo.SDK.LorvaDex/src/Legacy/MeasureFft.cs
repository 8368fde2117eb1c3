/*
 * Represents an FFT measurement loaded from an MfcArchive. The stream holds the MeasureBase
 * header, then an FftInfo_t block, then average and maximum level arrays, and, for sub-schemas
 * above 1, the tonality settings and the window. Most properties are thin views over the stInfo
 * part of the record held in _fft, while FrequencySpan and NumLines reuse the base Bandwidth and
 * Positions values as enum codes. GetData, GetLeq and GetLpeak return raw values or decibel
 * conversions, falling back to InvalidVal. The string, span and line helpers translate codes
 * through SlmConstants lookup tables.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public class MeasureFft : MeasureBase
    {
        /// <summary>
        /// Defaults apply when the archive omits a section: Window stays Hanning and the tonality
        /// settings stay off unless the sub-schema is above 1. The level arrays are not allocated
        /// here; InitLevelArrays allocates them once the array size is known.
        /// </summary>
        public MeasureFft()
        {
            this.Name = "FFT";
            this.Id = 0;
            this.Type = MeasureType.Fft;
            this.SubType = MeasureSubType.None;

            this.TotalCount = 0;
            this.AverageCount = 0;
            this.Positions = 0;
            this.Bandwidth = 0;
            this.IncludeInAvg = false;
            this.Window = FftWindow.Hanning;
            this.TonalityStandard = FftTonalityStandard.None;
            this.ToneSeekDelta = (0);
            this.RegressionRange = (0);
            this.TonalityIsSet = false;

            this._fft = default(FftRecord_t);
            this._ti = null;
        }

        #region "Properties"
        private FftRecord_t _fft;
        public FftRecord_t Fft
        {
            get 
            { 
                return this._fft; 
            }

            set
            {
                this._fft = value;
            }
        }

        public FftTriggerInfo_t TriggerInfo { get; set; }

        private IList<ToneInfo> _ti;
        public IList<ToneInfo> ToneInfo
        {
            get 
            { 
                return this._ti; 
            }
            set
            {
                this._ti = value;
            }
        }

        /// <summary>
        /// Flags through ArraySize read and write fields of _fft.stInfo directly, so values loaded
        /// by Serialize appear here and assignments change the held record.
        /// </summary>
        public uint Flags
        {
            get
            {
                return this._fft.stInfo.flag;
            }

            set
            {
                this._fft.stInfo.flag = value;
            }
        }

        public uint StartTimeSeconds
        {
            get
            {
                return this._fft.stInfo.startSec;
            }

            set
            {
                this._fft.stInfo.startSec = value;
            }
        }

        public uint StartTimeMicro
        {
            get
            {
                return this._fft.stInfo.startMicroSec;
            }

            set
            {
                this._fft.stInfo.startMicroSec = value;
            }
        }

        public float Duration
        {
            get
            {
                return this._fft.stInfo.duration;
            }

            set
            {
                this._fft.stInfo.duration = value;
            }
        }

        public int FftCount
        {
            get
            {
                return this._fft.stInfo.count;
            }

            set
            {
                this._fft.stInfo.count = value;
            }
        }

        public int OverloadCount
        {
            get
            {
                return this._fft.stInfo.overloadCount;
            }

            set
            {
                this._fft.stInfo.overloadCount = value;
            }
        }

        public float OverloadDuration
        {
            get
            {
                return this._fft.stInfo.overloadDuration;
            }

            set
            {
                this._fft.stInfo.overloadDuration = value;
            }
        }

        public float Leq
        {
            get
            {
                return this._fft.stInfo.leq;
            }

            set
            {
                this._fft.stInfo.leq = value;
            }
        }

        public float Lpeak
        {
            get
            {
                return this._fft.stInfo.lpeak;
            }

            set
            {
                this._fft.stInfo.lpeak = value;
            }
        }

        public uint ArraySize
        {
            get
            {
                return this._fft.stInfo.arrSize;
            }

            set
            {
                this._fft.stInfo.arrSize = value;
            }
        }

        /// <summary>
        /// Stored in the base Bandwidth integer, so the archived Bandwidth value is read back as an
        /// FftFrequencySpan code.
        /// </summary>
        public FftFrequencySpan FrequencySpan 
        { 
            get 
            { 
                return (FftFrequencySpan)this.Bandwidth; 
            }

            set 
            { 
                this.Bandwidth = (int)value; 
            }
        }

        /// <summary>
        /// Stored in the base Positions field, converting through int in both directions.
        /// </summary>
        public FftLines NumLines 
        { 
            get
            {
                return (FftLines)(int)this.Positions;
            }

            set
            {
                this.Positions = (uint)(int)value;
            }
        }

        public FftWindow Window { get; set; }

        public FftTonalityStandard TonalityStandard { get; set; }

        public float ToneSeekDelta { get; set; }

        public float RegressionRange { get; set; }

        public bool TonalityIsSet { get; set; }
        #endregion

        #region "Methods"
        /// <summary>
        /// Sizes both level arrays from ArraySize. A size of 0 or above MaxFftLines allocates
        /// nothing and leaves any existing arrays in place.
        /// </summary>
        public void InitLevelArrays()
        {
            this.InitLevelArrays(this.ArraySize);
        }

        public void InitLevelArrays(uint siz)
        {
            if ((siz > 0) && (siz <= SlmConstants.MaxFftLines))
            {
                this._fft.stLevels.levelAvg = new float[siz];
                this._fft.stLevels.levelMax = new float[siz];
            }
        }

        /// <summary>
        /// Returns InvalidVal unless ArraySize is within 1 to MaxFftLines and ndx is non-negative
        /// and below it. For Avg and Max the value comes from the matching level array. Any other
        /// level id reads from a new zero-filled array, giving 0 or its decibel conversion. An
        /// unrecognised convert value also yields InvalidVal.
        /// </summary>
        public float GetData(FftLevel levelId, int ndx, VsqConvert convert)
        {
            float data = SlmConstants.InvalidVal;
            uint arrSize = this.ArraySize;
            float[] arr;
            if ((arrSize > 0) && (arrSize <= SlmConstants.MaxFftLines) && (ndx >= 0) && (ndx < arrSize))
            {
                arr = new float[arrSize];
                switch (levelId)
                {
                    case FftLevel.Avg:
                        arr = this.Fft.stLevels.levelAvg;
                        break;
                    case FftLevel.Max:
                        arr = this.Fft.stLevels.levelMax;
                        break;
                    default:
                        break;
                }

                switch (convert)
                {
                    case VsqConvert.None:
                        data = arr[ndx];
                        break;
                    case VsqConvert.VsqAsdB:
                        data = SlmConvert.ToDecibels(arr[ndx], true);
                        break;
                    default:
                        break;
                }
            }

            return data;
        }

        /// <summary>
        /// Formats None values with two decimals and decibel values with one, using the current
        /// culture; for example, 63.26 for VsqAsdB gives 63.3. The one-decimal InvalidVal text
        /// survives only for an unrecognised convert value.
        /// </summary>
        public string GetDataAsString(FftLevel levelId, int ndx, VsqConvert convert)
        {
            string data = string.Format("{0:F1}", SlmConstants.InvalidVal);
            float number = this.GetData(levelId, ndx, convert);

            switch (convert)
            {
                case VsqConvert.None:
                    data = string.Format("{0:F2}", number);
                    break;
                case VsqConvert.VsqAsdB:
                    data = string.Format("{0:F1}", number);
                    break;
                default:
                    break;
            }

            return data;
        }

        /// <summary>
        /// GetLeq and GetLpeak follow the same pattern: the raw stInfo value for None, its decibel
        /// conversion for VsqAsdB, and InvalidVal otherwise.
        /// </summary>
        public float GetLeq(VsqConvert convert)
        {
            float data = SlmConstants.InvalidVal;
            switch (convert)
            {
                case VsqConvert.None:
                    data = this.Fft.stInfo.leq;
                    break;

                case VsqConvert.VsqAsdB:
                    data = SlmConvert.ToDecibels(this.Fft.stInfo.leq, true);
                    break;
                default:
                    break;
            }

            return data;
        }

        public float GetLpeak(VsqConvert convert)
        {
            float data = SlmConstants.InvalidVal;

            switch (convert)
            {
                case VsqConvert.None:
                    data = this.Fft.stInfo.lpeak;
                    break;
                case VsqConvert.VsqAsdB:
                    data = SlmConvert.ToDecibels(this.Fft.stInfo.lpeak, true);
                    break;
                default:
                    break;
            }

            return data;
        }

        /// <summary>
        /// Translates the stored span code into a value through SlmConstants.FftFreqSpanLookup;
        /// GetNumLines does the same with FftLinesLookup.
        /// </summary>
        public int GetFrequencySpan()
        {
            return this.GetFrequencySpan(this.FrequencySpan);
        }
        public int GetFrequencySpan(FftFrequencySpan band)
        {
            return SlmConstants.GetGenericIntValue(SlmConstants.FftFreqSpanLookup, (int)band);
        }

        public int GetNumLines()
        {
            return this.GetNumLines(this.NumLines);
        }

        public int GetNumLines(FftLines lines)
        {
            return SlmConstants.GetGenericIntValue(SlmConstants.FftLinesLookup, (int)lines);
        }

        /// <summary>
        /// Divides span by line count as floats; for example, if the lookups give 1000 and 400, the
        /// resolution is 2.5. A line count of 0 or less returns 0 instead of dividing.
        /// </summary>
        public float GetResolution()
        {
            float res = 0;
            float span = this.GetFrequencySpan();
            float numLines = this.GetNumLines();

            if (numLines > 0)
            {
                res = (span / numLines);
            }

            return res;
        }

        public string GetWindowAsString()
        {
            return this.GetWindowAsString(this.Window);
        }

        /// <summary>
        /// The window, run mode and integration method names all come from SlmConstants string
        /// lookups keyed by the integer code.
        /// </summary>
        public string GetWindowAsString(FftWindow window)
        {
            return SlmConstants.GetGenericStringValue(SlmConstants.FftWindowLookup, (int)window, false);
        }

        public string GetRunModeAsString(FftRunMode mode)
        {
            return SlmConstants.GetGenericStringValue(SlmConstants.FftRunModeLookup, (int)mode, false);
        }

        public string GetIntegrationMethodAsString(int integrationMethod)
        {
            return SlmConstants.GetGenericStringValue(SlmConstants.FftIntegrationMethodLookup, integrationMethod, false);
        }
        #endregion

        #region IArchive Members
        public override void Serialize(IArchive ar)
        {
            MfcArchive m_ar = ar as MfcArchive;
            if (m_ar != null)
            {
                this.Serialize(m_ar);
            }
        }

        /// <summary>
        /// The base header is read first because its fields come before the FFT fields in the
        /// stream. The storing check runs after it, but the base reader already throws for storing
        /// archives.
        /// </summary>
        public override void Serialize(MfcArchive ar)
        {
            base.Serialize(ar);

            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }

            int tmpInt = 0;
            uint tmpUint = 0;
            float tmpFloat = 0;

            // A length-prefixed FftInfo_t block. With a length of 0, the existing stInfo, and so
            // ArraySize, stays unchanged and no level arrays are read.
            ar.Read(out tmpInt);
            if (tmpInt > 0)
            {
                byte[] bytes = new byte[tmpInt];
                ar.Read(out bytes, tmpInt);
                FftInfo_t tmpFftInfo = new FftInfo_t();
                tmpFftInfo = TaldeFen.ByteArrayToStruct<FftInfo_t>(bytes, 0);
                this._fft.stInfo = tmpFftInfo;
            }

            // The level arrays have no prefix of their own. Their length is the arrSize just read,
            // and all average values come before all maximum values; for example, arrSize 3 means
            // six floats follow. Reads stop at MaxFftLines.
            tmpUint = this.Fft.stInfo.arrSize;
            if (tmpUint > 0)
            {
                this.InitLevelArrays();
                for (int i = 0; (i < tmpUint) && (i < SlmConstants.MaxFftLines); i++)
                {
                    ar.Read(out tmpFloat);
                    // Writing through the Fft property still updates the stored data, because the
                    // elements go into the arrays allocated by InitLevelArrays.
                    this.Fft.stLevels.levelAvg[i] = tmpFloat;
                }

                for (int i = 0; (i < tmpUint) && (i < SlmConstants.MaxFftLines); i++)
                {
                    ar.Read(out tmpFloat);
                    this.Fft.stLevels.levelMax[i] = tmpFloat;
                }
            }

            // The tonality settings and the window are present only for sub-schemas above 1;
            // otherwise the constructor defaults remain.
            if (this.SubSchema > 1)
            {
                ar.Read(out tmpInt);
                this.TonalityStandard = (FftTonalityStandard)tmpInt;

                ar.Read(out tmpFloat);
                this.ToneSeekDelta = tmpFloat;

                ar.Read(out tmpFloat);
                this.RegressionRange = tmpFloat;

                ar.Read(out tmpInt);
                this.Window = (FftWindow)tmpInt;
            }
        }
        #endregion
    }
}
