/*
 * Static helpers for legacy meter data. They check whether a float reading is a real value rather
 * than a sentinel, build the "L" plus weighting plus detector label as plain text or HTML, map a
 * meter model and preamp code to a display name, and turn a sampling-rate code into samples per
 * second. The methods share no state: both label builders pass into the four-argument overload,
 * and GetPreampName calls itself to reuse other meter models' tables.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public static class SlmLegacy
    {
        #region Static Methods

        /// <summary>
        /// Combines two tolerance tests on the raw reading, and a reading must pass both to count
        /// as valid.
        /// </summary>
        public static bool IsValid(float val)
        {
            // A reading is valid only if it is above -1e11 and not within
            // SlmConstants.FloatFudgeFactor of SlmConstants.InvalidVal; a NaN input fails the comparison
            // and is always invalid.
            bool bRetVal = (val > -1e+11f && Math.Abs(val - SlmConstants.InvalidVal) >= SlmConstants.FloatFudgeFactor);

            // Second sentinel check: after the shift, a reading of -9999.9 becomes about zero and
            // is rejected within the same tolerance as SlmConstants.InvalidVal.
            val -= -9999.9f;
            bRetVal = (bRetVal && Math.Abs(val) >= SlmConstants.FloatFudgeFactor);

            return bRetVal;
        }

        /// <summary>
        /// Plain-text label: with an empty metric, only the weighting and detector strings follow
        /// the L, so the result is "L" + Weights[wgt] + Detectors[det].
        /// </summary>
        public static string MakeLWeightDetectorString(int wgt, int det, string metric = "")
        {
            string format = "L{0}{1}";
            return MakeLWeightDetectorString(wgt, det, metric, format);
        }

        /// <summary>
        /// HTML variant of the same lookup, with weighting, detector and metric inside a sub
        /// element after a span holding L. The metric has no default here and must not be null,
        /// because its Length is read.
        /// </summary>
        public static string MakeLWeightDetectorHTML(int wgt, int det, string metric)
        {
            string format = "<span>L</span><sub>{0}{1}</sub>";
            return MakeLWeightDetectorString(wgt, det, metric, format);
        }

        /// <summary>
        /// An out-of-range wgt or det, including a negative one, yields an empty string for that
        /// part instead of throwing, so the label shrinks to L plus whatever part was found.
        /// </summary>
        public static string MakeLWeightDetectorString(int wgt, int det, string metric, string format)
        {
            string strWeight = "";
            string strDetector = "";
            string result;

            if (wgt >= 0 && wgt < SlmConstants.Weights.Length)
            {
                strWeight = SlmConstants.Weights[wgt];
            }

            if (det >= 0 && det < SlmConstants.Detectors.Length)
            {
                strDetector = SlmConstants.Detectors[det];
            }

            // An empty format falls back to the plain-text pattern, while a null format throws
            // when Length is read.
            if (format.Length == 0)
            {
                format = "L{0}{1}";
            }

            // The metric is joined to the detector, not the weighting: with metric "eq" the second
            // placeholder receives Detectors[det] + "eq", and a null metric throws here.
            result = string.Format(format, strWeight, (metric.Length > 0) ? strDetector + metric : strDetector);

            return result;
        }

        public static string GetPreampName(MeterType meter, PreampType preamp, bool restricted = false)
        {
            // A meter type with no case below returns this unknown string unchanged.
            string preampName = Resources.GIDS_UNKNOWN;   // Default preamp string

            switch (meter)
            {
                case MeterType.M730:
                case MeterType.M730IS:
                case MeterType.MWD730:
                    preampName = "Spartan";

                    break;
                case MeterType.M821:
                case MeterType.M821SE:
                case MeterType.Pro616:

                    switch (preamp)
                    {
                        case PreampType.Prm821:
                            preampName = "PRM821";
                            break;
                        case PreampType.Prm2105:
                            preampName = "PRM2105";
                            break;
                        case PreampType.PrmTeds:
                            preampName = "PRM2105";
                            break;
                        default:
                            // Other preamps are looked up in the M831 table and tagged as
                            // unsupported. The restricted flag is passed on, so the M831 masking
                            // also applies before the suffix is added.
                            preampName = GetPreampName(MeterType.M831, preamp, restricted) + " (" + Resources.GIDS_Unsupported + ")";
                            break;
                    }
                    break;
                case MeterType.M721:
                case MeterType.M721SE:
                    if (preamp == PreampType.Prm721)
                    {
                        preampName = "PRM721";
                    }
                    else
                    {
                        // Any preamp other than Prm721 goes through the M821 table, which can in
                        // turn reach the M831 table and come back with the unsupported suffix.
                        preampName = GetPreampName(MeterType.M821, preamp, restricted);
                    }
                    break;
                case MeterType.M831:
                case MeterType.M831C:
                    switch (preamp)
                    {
                        case PreampType.Direct:
                            preampName = "Direct";
                            break;
                        case PreampType.Prm831:
                            preampName = "PRM831";
                            break;
                        case PreampType.Icp:
                            preampName = "ICP";
                            break;
                        case PreampType.Prm2102:
                            preampName = "426A12";
                            break;
                        case PreampType.Prm2100:
                            preampName = "PRM2100";
                            break;
                        case PreampType.PrmLxT1:
                            preampName = "PRMLxT1";
                            break;
                        case PreampType.PrmLxT1L:
                            preampName = "PRMLxT1L";
                            break;
                        case PreampType.PrmLxT2:
                            preampName = "PRMLxT2";
                            break;
                        case PreampType.PrmLxT2L:
                            preampName = "PRMLxT2L";
                            break;
                        case PreampType.PrmLxT2B:
                            preampName = "PRMLxT2B";
                            break;
                        case PreampType.Prm2103:
                            preampName = "PRM2103";
                            break;
                        case PreampType.PrmTeds:
                            preampName = "PRM2105";
                            break;
                        case PreampType.Prm2105:
                            preampName = "PRM2105";
                            break;
                        case PreampType.Prm821:
                            preampName = "PRM821";
                            break;
                        case PreampType.Prm721:
                            preampName = "PRM721";
                            break;
                        default:
                            preampName = Resources.GIDS_UNKNOWN;
                            break;
                    }
                    // With restricted set, every preamp whose enum value is greater than Prm2102
                    // is masked as unknown, except Prm2103, PrmTeds and Prm2105. The test uses the
                    // numeric order of PreampType, so adding or reordering enum members changes
                    // which names are hidden.
                    if (restricted && preamp > PreampType.Prm2102
                            && preamp != PreampType.Prm2103 && preamp != PreampType.PrmTeds && preamp != PreampType.Prm2105)
                    {
                        preampName = Resources.GIDS_UNKNOWN;
                    }
                    break;
                case MeterType.LxT:
                case MeterType.LxTse:
                    // On LxT meters the same PreampType value maps to a different name than on the
                    // M831 branch: Prm831 gives PRMLxT1 and PrmLxT1 gives PRM831. The restricted
                    // flag is ignored on this branch.
                    switch (preamp)
                    {
                        case PreampType.Direct:
                            preampName = "Direct";
                            break;
                        case PreampType.Prm831:
                            preampName = "PRMLxT1";
                            break;
                        case PreampType.Icp:
                            preampName = "PRMLxT1L";
                            break;
                        case PreampType.Unknown:
                            preampName = "PRMLxT2";
                            break;
                        case PreampType.Prm2102:
                            preampName = "PRMLxT2L";
                            break;
                        case PreampType.Prm2100:
                            preampName = "PRMLxT2B";
                            break;
                        case PreampType.PrmLxT1:
                            preampName = "PRM831";
                            break;
                        case PreampType.PrmLxT1L:
                        // PrmLxT1L and any code not listed above give the unknown string.
                        default:
                            preampName = Resources.GIDS_UNKNOWN;
                            break;
                    }
                    break;
            }

            return preampName;
        }

        /// <summary>
        /// Casts the raw int to SamplingRate without a range check. Any value that matches none of
        /// the five listed members returns 0, and a code equal to SR51_2KHz, for example, gives
        /// 51200.
        /// </summary>
        public static int GetAudioSampleRate(int samplingRate)
        {
            int sampleRate = 0;
            switch ((SamplingRate)samplingRate)
            {
                case SamplingRate.SR8KHz:
                    sampleRate = 8000;
                    break;
                case SamplingRate.SR16KHz:
                    sampleRate = 16000;
                    break;
                case SamplingRate.SR24KHz:
                    sampleRate = 24000;
                    break;
                case SamplingRate.SR48KHz:
                    sampleRate = 48000;
                    break;
                case SamplingRate.SR51_2KHz:
                    sampleRate = 51200;
                    break;
            }

            return sampleRate;
        }

        #endregion
    }
}
