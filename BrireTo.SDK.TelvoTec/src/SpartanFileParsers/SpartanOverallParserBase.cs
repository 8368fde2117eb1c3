/*
 * Shared helpers for Spartan overall-record parsers that adjust a record after its measurement
 * settings are read. They set option bits from the settings, default the model name, correct
 * exchange rates written by one older firmware, and force the OSHA criterion level on dose slots
 * configured for it. The record-based helpers read MeasSettings into a local, change the four dose
 * slots and assign the local back to the record.
 */
using System;
using System.Text.RegularExpressions;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    public class SpartanOverallParserBase : SpartanRecordParser
    {
        public SpartanOverallParserBase() { }

        /// <summary>
        /// Bits are only ORed into Options[0], so bits already set are never cleared.
        /// </summary>
        protected void CopyOptionsToMeasProps(SpartanRecord dataRec)
        {
            // Special options from Spartan that effect measurement properties before any even or file record are saved
            if (dataRec.Options.Count == 0)
            {
                // Guarantees index 0 exists, since both flags below write into Options[0].
                dataRec.Options.Add(0);
            }

            if (dataRec.MeasSettings.OBAEnable != PropObaSetting_t.PROP_OFF)
            {
                dataRec.Options[0] |= (UInt32)SpartanOption.Oba;
            }

            if (dataRec.MeasSettings.EventSoundRecEnable != PropOnOff_t.PROP_OFF)
            {
                dataRec.Options[0] |= (UInt32)SpartanOption.Sound;
            }
        }
        

        /// <summary>
        /// Returns the given text unchanged unless it is null or empty, in which case the default
        /// model name is used.
        /// </summary>
        protected virtual string GetModelFromStruct(string modelSource)
        {
            string model = modelSource;

            if (string.IsNullOrEmpty(model))
            {
                // default model
                model = "Spartan 730";
            }

            return model;
        }

        protected void AdjustOddballSettings(ISpartanRecord record)
        {
            // fix measurement properties with mismatched values between ExchangeRate and ConfigSelect
            // also fix bad exchange rates on the older firmware (from original Spartan Legacy)

            MeasSettingsSpartan_t meas = record.MeasSettings;
            // Maybe means undecided, Yes leaves the rates alone, and only No shifts all four rates
            // by 3.
            var smartTriState = TriState.Maybe;

            // One rate below 3dB is enough to shift all four, including any rate that was already
            // at or above 3dB.
            if (meas.Dos1ExchangeRate < ExchangeRateId_t.dose_ex_rate_3dB ||
                meas.Dos2ExchangeRate < ExchangeRateId_t.dose_ex_rate_3dB ||
                meas.Dos3ExchangeRate < ExchangeRateId_t.dose_ex_rate_3dB ||
                meas.Dos4ExchangeRate < ExchangeRateId_t.dose_ex_rate_3dB)
            {
                // if any one is wrong, they are all wrong
                smartTriState = TriState.No;
            }
            else if (
                meas.Dos1ExchangeRate > ExchangeRateId_t.dose_ex_rate_3dB ||
                    meas.Dos2ExchangeRate > ExchangeRateId_t.dose_ex_rate_3dB ||
                    meas.Dos3ExchangeRate > ExchangeRateId_t.dose_ex_rate_3dB ||
                    meas.Dos4ExchangeRate > ExchangeRateId_t.dose_ex_rate_3dB)
            {
                // if any one is right, don't touch it
                smartTriState = TriState.Yes;
            }
            else if (meas.Dos1ConfigSelect != 6 ||
                     meas.Dos2ConfigSelect != 6 ||
                     meas.Dos3ConfigSelect != 6 ||
                     meas.Dos4ConfigSelect != 6)
            {
                // if any one is user confg, don't touch it
                smartTriState = TriState.Yes;
            }

            // Reached as Maybe only when all four rates equal 3dB and all four ConfigSelect values
            // are 6.
            if (smartTriState == TriState.Maybe)
            {
                // Check the meta record version
                var meta = record.MetaRec;
                // Any other meta version is treated as needing the shift.
                if (meta.Version != "5.1.0")
                {
                    // not the problem Spartan Legacy
                    smartTriState = TriState.No;
                }
                else
                {
                    smartTriState = TriState.Yes;

                    // Check the date against known dates the problem Spartan Legacy ran
                    var dtMatch = Regex.Match(record.DataFileName, @"(\d\d)(\d\d)(\d\d)\d\d.LD7", RegexOptions.IgnoreCase);
                    if (dtMatch.Success && int.TryParse(dtMatch.Groups[1].Value, out int year) &&
                        int.TryParse(dtMatch.Groups[2].Value, out int month) && int.TryParse(dtMatch.Groups[3].Value, out int day))
                    {
                        var basedate = SlmConstants.Epoch.AddSeconds(record.StartTimeSeconds);
                        // The pairs must match the record start date, with the year compared
                        // modulo 100.
                        if (basedate.Year % 100 == year && basedate.Month == month && basedate.Day == day)
                        {
                            // Back to Maybe, so the rates are left unchanged, because only No
                            // triggers the shift.
                            smartTriState = TriState.Maybe;
                        }
                    }
                }
            }

            if (smartTriState == TriState.No)
            {
                // Moves each exchange-rate enum value up by three positions.
                meas.Dos1ExchangeRate += 3;
                meas.Dos2ExchangeRate += 3;
                meas.Dos3ExchangeRate += 3;
                meas.Dos4ExchangeRate += 3;
            }

            // The adjusted local is assigned back so the changes reach the record.
            record.MeasSettings = meas;
        }

        /// <summary>
        /// Only slots whose ConfigSelect is 1 get the OSHA HC criterion level; other slots keep
        /// their own level.
        /// </summary>
        protected void ApplyCorrectOshaStandards(ISpartanRecord record)
        {
            MeasSettingsSpartan_t meas = record.MeasSettings;
            
            if (meas.Dos1ConfigSelect == 1)
            {
                meas.Dos1CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
            }
            if (meas.Dos2ConfigSelect == 1)
            {
                meas.Dos2CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
            }
            if (meas.Dos3ConfigSelect == 1)
            {
                meas.Dos3CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
            }
            if (meas.Dos4ConfigSelect == 1) 
            {
                meas.Dos4CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
            }

            record.MeasSettings = meas;
        }

        /// <summary>
        /// Unlike the record overload, this one shifts all four rates by 3 with no checks and
        /// returns the changed settings, which the caller must keep.
        /// </summary>
        protected MeasSettingsSpartan_t AdjustOddballSettings(MeasSettingsSpartan_t meas)
        {
            meas.Dos1ExchangeRate = meas.Dos1ExchangeRate + 3;
            meas.Dos2ExchangeRate += 3;
            meas.Dos3ExchangeRate += 3;
            meas.Dos4ExchangeRate += 3;

            return meas;
        }
    }
}
