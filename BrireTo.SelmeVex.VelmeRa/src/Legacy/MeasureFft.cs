/*
 * Models an FFT measurement. It reuses the base header's Bandwidth and Positions as the frequency
 * span and line count, and keeps timing, overload, Leq, peak and array size in the record's info
 * struct, exposed through alias properties. Loading runs the base header read, then a
 * length-prefixed FftInfo_t block, then average and maximum level arrays sized from that block,
 * and, for sub-schemas above 1, the tonality settings and window. Accessors return levels either
 * raw or through SlmConvert.VsqTodB, with SlmConstants.InvalidVal for out-of-range requests.
 * Lookup helpers turn span, line, window and run-mode codes into numbers or text.
 */
using System;
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.Archive;
using BrireTo.SelmeVex.VelmeRa.Core;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class MeasureFft : MeasureBase
    {

        #region Local propertys

        /// <summary>
        /// The alias properties below read and write its stInfo fields directly through this field.
        /// </summary>
        private FftRecord_t _fft;
        public FftRecord_t Fft { get { return _fft; } set { _fft = value; } }

        /// <summary>
        /// The constructor creates it empty, and Serialize does not fill it.
        /// </summary>
        private IList<ToneInfo> _ti;
        public IList<ToneInfo> ToneInfo { get { return _ti; } set { _ti = value; } }

        #endregion Local properties

        #region Update Reverse alias
        /// <summary>
        /// Each alias maps to one field of _fft.stInfo, so values set here are overwritten when
        /// Serialize loads a new info block.
        /// </summary>
        public UInt32 Flags { get { return _fft.stInfo.flag; } set { _fft.stInfo.flag = value; } }
        public UInt32 StartTimeSeconds { get { return _fft.stInfo.startSec; } set { _fft.stInfo.startSec = value; } }
        public UInt32 StartTimeMicro { get { return _fft.stInfo.startMicroSec; } set { _fft.stInfo.startMicroSec = value; } }
        public Single Duration { get { return _fft.stInfo.duration; } set { _fft.stInfo.duration = value; } }
        public Int32 FftCount { get { return _fft.stInfo.count; } set { _fft.stInfo.count = value; } }
        public Int32 OverloadCount { get { return _fft.stInfo.overloadCount; } set { _fft.stInfo.overloadCount = value; } }
        public Single OverloadDuration { get { return _fft.stInfo.overloadDuration; } set { _fft.stInfo.overloadDuration = value; } }
        public Single Leq { get { return _fft.stInfo.leq; } set { _fft.stInfo.leq = value; } }
        public Single Lpeak { get { return _fft.stInfo.lpeak; } set { _fft.stInfo.lpeak = value; } }
        public UInt32 ArraySize { get { return _fft.stInfo.arrSize; } set { _fft.stInfo.arrSize = value; } }
        /// <summary>
        /// Shares storage with the base Bandwidth field; the casts make them two views of one
        /// integer.
        /// </summary>
        public FftFrequencySpan FrequencySpan { get { return (FftFrequencySpan)Bandwidth; } set { Bandwidth = (Int32)value; } }
        /// <summary>
        /// Shares storage with the base Positions field through an Int32 cast in both directions.
        /// </summary>
        public FftLines NumLines { get { return (FftLines)(Int32)Positions; } set { Positions = (UInt32)(Int32)value; } }
        public FftWindow Window { get; set; }

        public FftTonalityStandard TonalityStandard { get; set; }
        public Single ToneSeekDelta { get; set; }
        public Single RegressionRange { get; set; }
        public bool TonalityIsSet { get; set; }

        #endregion Reverse alias

        #region constructors
        /// <summary>
        /// Default Constructors
        /// </summary>
        public MeasureFft()
        {
            /* assign defaults */
            Name = "FFT";
            Id = 0;
            Type =  MeasureType.Fft;
            SubType = MeasureSubType.None;
            TotalCount = 0;
            AverageCount = 0;
            Positions = 0;
            Bandwidth = 0;
            IncludeInAvg = false;
            // Hanning stays in effect for archives with a sub-schema of 1 or less, because only
            // newer archives store a window.
            Window = FftWindow.Hanning;
            TonalityStandard = FftTonalityStandard.None;
         
            ToneSeekDelta = 0.0f;
            RegressionRange = 0.0f;
            TonalityIsSet = false;

            /* clear the record */
            _fft = new FftRecord_t();
            _ti = new List<ToneInfo>();
        }
        #endregion constructors

        #region utils

        /// <summary>
        /// Initialize the speactrum array to an FFT size
        /// </summary>
        public void InitLevelArrays()
        {
            InitLevelArrays(ArraySize);
        }

        /// <summary>
        /// Initialize the speactrum array to an FFT size
        /// </summary>
        public void InitLevelArrays(UInt32  siz)
        {
            // A size of zero or above SlmConstants.MaxFftLines leaves the current arrays
            // unchanged.
            if (siz > 0 && (siz <= SlmConstants.MaxFftLines))
            {
                _fft.stLevels.levelAvg = new Single [siz];
                _fft.stLevels.levelMax = new Single [siz];
            }
        }

        /// <summary>
        /// Returns a value in the spectrum at the specified index
        /// </summary>
        /// <param name="levelId">level identifier</param>
        /// <param name="ndx">the index</param>
        /// <param name="convert">conversion specification</param>
        /// <returns></returns>
        public Single GetData(FftLevel levelId, int ndx, VsqConvert convert = VsqConvert.VsqAsdB)
        {
            Single val = SlmConstants.InvalidVal;
            UInt32 len = ArraySize;

            // make sure its within bounds
            if (len > 0 && (len <= SlmConstants.MaxFftLines) && ndx >= 0  && ndx < len)
            {
                var arry = new Single[len];
                switch (levelId)
                {
                    case FftLevel.Avg:
                        arry = Fft.stLevels.levelAvg;
                        break;
                    case FftLevel.Max:
                        arry = Fft.stLevels.levelMax;
                        break;
                    default:
                        break;
                }

                // None returns the stored value, VsqAsdB passes it through SlmConvert.VsqTodB, and
                // any other conversion value keeps InvalidVal.
                switch (convert)
                {
                    case VsqConvert.None:
                        val = arry[ndx];
                        break;
                    case VsqConvert.VsqAsdB:
                        val = SlmConvert.VsqTodB(arry[ndx]);
                        break;
                    default:
                        break;
                }
            }
            return val;
        }

        /// <summary>
        /// Returns a value in the spectrum at the specified index as a string 
        /// after converting it if needed
        /// </summary>
        /// <param name="levelId">level identifier</param>
        /// <param name="ndx">the index</param>
        /// <param name="convert">conversion specification</param>
        /// <returns></returns>
        public string GetDataAsString(FftLevel levelId, int ndx, VsqConvert convert = VsqConvert.VsqAsdB)
        {
            // This default text covers conversion values other than None and VsqAsdB. An invalid
            // value from GetData is still formatted, with two decimals under None and one under
            // VsqAsdB.
            string retVal = String.Format("{0:F1}", SlmConstants.InvalidVal);
            var val = GetData(levelId, ndx, convert);

            switch (convert)
            {
                case VsqConvert.None:
                    retVal = String.Format("{0:F2}", val);
                    break;
                case VsqConvert.VsqAsdB:
                    retVal = String.Format("{0:F1}", val);
                    break;
                default:
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Return the Leq as a single (float)
        /// </summary>
        /// <param name="convId"></param>
        /// <returns></returns>
        public Single GetLeq(VsqConvert convId = VsqConvert.VsqAsdB)
        {
            // Applies the same conversion choice as GetData to the stored Leq.
            Single leqVal = SlmConstants.InvalidVal;

            switch (convId)
            {
                case VsqConvert.None:
                    leqVal = Fft.stInfo.leq;
                    break;
                case VsqConvert.VsqAsdB:
                    leqVal = SlmConvert.VsqTodB(Fft.stInfo.leq);
                    break;
                default:
                    break;
            }
            return leqVal;
        }

        /// <summary>
        /// returns the peak value after conversion
        /// </summary>
        /// <param name="convert"></param>
        /// <returns></returns>
        public Single GetLpeak(VsqConvert convert = VsqConvert.VsqAsdB)
        {
            // Applies the same conversion choice as GetLeq to the stored peak.
            Single valPeak = SlmConstants.InvalidVal;

            switch (convert)
            {
                case VsqConvert.None:
                    valPeak = Fft.stInfo.lpeak;
                    break;
                case VsqConvert.VsqAsdB:
                    valPeak = SlmConvert.VsqTodB(Fft.stInfo.lpeak);
                    break;
                default:
                    break;
            }
            return valPeak;
        }


        public int GetFrequencySpan()
        {
            // Uses the span code held in Bandwidth as the key into SlmConstants.FftFreqSpanLookup.
            return GetFrequencySpan(FrequencySpan);
        }

        public int GetFrequencySpan(FftFrequencySpan band)
        {
            return SlmConstants.GetGenericIntValue(SlmConstants.FftFreqSpanLookup,(int) band);
        }

        public int GetNumLines()
        {
            // Uses the line code held in Positions as the key into SlmConstants.FftLinesLookup.
            return GetNumLines(NumLines);
        }

        public int GetNumLines(FftLines lines)
        {
            return SlmConstants.GetGenericIntValue(SlmConstants.FftLinesLookup, (int)lines);
        }

        /// <summary>
        /// Divides the span by the line count, and returns 0 when the line lookup gives 0 or less.
        /// Example: a span of 1000 over 400 lines gives 2.5.
        /// </summary>
        public Single GetResolution()
        {
            Single nRes = 0f;
            Single nSpan = GetFrequencySpan();
            Single nLines = GetNumLines();
            if (nLines > 0)
                nRes = nSpan/nLines;
            return nRes;
        }

        public string GetWindowAsString()
        {
            return GetWindowAsString(Window);
        }
        public string GetWindowAsString(FftWindow window)
        {
            return SlmConstants.GetGenericStringValue(SlmConstants.FftWindowLookup,(int) window, false);
        }

        public string GetRunModeAsString(FftRunMode mode)
        {
            return SlmConstants.GetGenericStringValue(SlmConstants.FftRunModeLookup, (int) mode, false);
        }

 
        #endregion


        #region serialization - convert to IArchive
        /// <summary>
        /// Convert to IArchive
        /// </summary>
        /// <param name="ar"></param>
        public override void Serialize(IArchive ar)
        {
            var mfcAr = ar as MfcArchive;
            if (mfcAr == null)
                return;

            Serialize(mfcAr);
        }

        /// <summary>
        /// Serializ FFT record
        /// </summary>
        /// <param name="ar"> the archiveto serialize</param>
        public override void Serialize(MfcArchive ar)
        {
            // The base header is read first because the archive stores it before the FFT block,
            // and it fills Bandwidth, Positions and SubSchema, which are used below.
            base.Serialize(ar); // fist serialize base class        

            if (ar.IsStoring())
                throw new NotImplementedException();

            Int32 i32Val = 0;   // temporary holder for values stored in the MFC archive representd by an int
            UInt32 u32Val = 0;   // temporary holder for UInt values
            Single flt = 0.0f;   // temporary holder for float values

            /* size of the data block to temporary hold */
            ar.Read(out i32Val);

            // A length of zero or less leaves stInfo as it was, and the level arrays are then
            // sized from whatever arrSize it already holds.
            if (i32Val > 0)
            {
                byte[] arr = new byte[i32Val];
                ar.Read(out arr, i32Val);
                FftInfo_t c = new FftInfo_t();
                // The block is decoded from offset 0 as one FftInfo_t, and its arrSize field
                // decides how many level values follow.
                c = TaldeFen.ByteArrayToStruct<FftInfo_t>(arr, 0);
                _fft.stInfo = c;
            }
            
            /* Level Arrays */
            u32Val = Fft.stInfo.arrSize;
            // All average values come before all maximum values, each count being arrSize capped
            // at SlmConstants.MaxFftLines. Example: arrSize 400 reads 400 averages, then 400
            // maxima.
            if (u32Val > 0)
            {
                // initialize the arrays
                InitLevelArrays();
                // get the data
                for (int ndx = 0; ndx < u32Val && ndx < SlmConstants.MaxFftLines; ndx++)
                {
                    ar.Read(out flt);
                    _fft.stLevels.levelAvg [ndx] = flt;
                }
                for (int ndx = 0; ndx < u32Val && ndx < SlmConstants.MaxFftLines; ndx++)
                {
                    ar.Read(out flt);
                    _fft.stLevels.levelMax [ndx] = flt;
                }
            }
            /* Tonality Analysis Standard */
            if (SubSchema > 1)
            {
                // Only sub-schemas above 1 carry the tonality standard, tone seek delta,
                // regression range and window, in that order; this read does not change
                // TonalityIsSet.
                ar.Read(out i32Val);
                TonalityStandard = (FftTonalityStandard)i32Val;
                ar.Read(out flt);
                ToneSeekDelta = flt;
                ar.Read(out flt);
                RegressionRange = flt;
                ar.Read(out i32Val);
                Window = (FftWindow)i32Val;
            }
        }
        #endregion serialization - convert to IArchive
    }
}
