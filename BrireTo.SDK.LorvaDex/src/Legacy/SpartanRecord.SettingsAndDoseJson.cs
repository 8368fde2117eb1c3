/*
 * Turns the record's settings and dose results into Newtonsoft JObjects of display-ready values.
 * Each per-channel dose and alarm overload writes 1-based keys into a caller-supplied object and
 * returns it. Each loop overload walks every channel and passes the same object along, so all
 * channels end up in one flat object. GetMeasSettingsAsJson starts from the dose settings and adds
 * alarms on 730 meters. It then adds history, octave-band, sound-recording, exceedance and timer
 * keys, plus Ln, community-noise and marker keys on X21 meters.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        #region JsonOutput

        /// <summary>
        /// Always builds a new object. Most values are turned into text by string interpolation, so
        /// enums come out as their names.
        /// </summary>
        private JObject GetSystemSettingsAsJson()
        {
            JObject settings = new();

            settings["UserDefinedName"] = SysSettings.UserDefinedName;
            settings["DeviceDescription"] = DeviceDesc;
            settings["Language"] = $"{SysSettings.Language}";
            // The decimal separator becomes one of two resource strings. Any value other than
            // DecimalFormat.Decimal maps to the comma text.
            settings["DecimalChar"] = $"{(SysSettings.DecimalChar == DecimalFormat.Decimal ? Resources.GIDS_decimalPoint : Resources.GIDS_comma)}";
            settings["AutoOffTime"] = $"{SysSettings.AutoOffTime}";
            // F2 gives two decimals, so a level of 94 is written as "94.00", using the current
            // culture's separator.
            settings["CalLevel"] = $"{SysSettings.CalLevel:F2}";

            settings["Overload"] = NFOverload;
            settings["dBReference"] = SysSettings.dBReference;
            settings["MicModel"] = SysSettings.MicModel;
            settings["MicSerial"] = SysSettings.MicSerial;
            // The stored number is cast to RICorrections so that its display string is written,
            // not the raw number.
            settings["CorrSelect"] = ((RICorrections)SysSettings.CorrSelect).GetDisplayString();
            settings["PreampType"] = PreampName;
            settings["PreampSerial"] = SysSettings.PreampSerial;
            if (MeterType.IsSoundExpertX21())
            {
                // Written only on SoundExpertX21 meters. " (N/A)" is appended whenever the preamp
                // name is anything other than "PRM2105", but the heater setting is still shown.
                settings["Prm2105Heater"] = $"{SysSettings.PreampHeaterControl.GetLocalizedDisplayString()}" + (PreampName == "PRM2105" ? "" : " (N/A)");
            }

            settings["AutoStoreEnable"] = $"{SysSettings.AutoStoreEnable}";
            settings["Backlight"] = $"{SysSettings.Backlight}";
            return settings;
        }

        public JObject GetDoseSettingsAsJson()
        {
            // Convenience overload that starts from an empty object.
            return GetDoseSettingsAsJson(new JObject());
        }

        public JObject GetDoseSettingsAsJson(JObject? settings)
        {
            // A null argument is swapped for an empty object, so the loop below never gets null.
            // Because each key carries the channel number, the channels never overwrite one
            // another.
            settings ??= new JObject();
            for (int dose = 0; dose < SpartanConstants.DoseChannels; ++dose)
            {
                settings = GetDoseSettingsAsJson(settings, dose);
            }

            return settings;
        }

        public JObject GetDoseSettingsAsJson(JObject? settings, int dose)
        {
            // A null object or an out-of-range index skips all writes and returns the argument
            // unchanged, including null.
            if (settings != null && 0 <= dose && dose < SpartanConstants.DoseChannels)
            {
                SpartanDoseCriteria_t dos = DoseCriteria[dose];
                // Keys are 1-based. Dose index 0 writes "Dos1Enable", "Dos1Title" and so on.
                int formattedDose = dose + 1;

                settings[$"Dos{formattedDose}Enable"] = dos.Enabled ? $"{PropOnOff_t.PROP_ON}" : $"{PropOnOff_t.PROP_OFF}";
                settings[$"Dos{formattedDose}Title"] = dos.Title;
                settings[$"Dos{formattedDose}Mode"] = $"{(DoseMode_t)dos.Mode}";
                settings[$"Dos{formattedDose}FrequencyWeighting"] = $"{(FreqWeighting_t)dos.FreqWeighting}";
                settings[$"Dos{formattedDose}TimeWeighting"] = $"{(DetectorSelect_t)dos.TimeWeighting}";
                settings[$"Dos{formattedDose}PeakWeighting"] = $"{(PeakWeighting_t)dos.PeakWeighting}";
                // Cast to int, so the exchange rate is written as a number rather than an enum
                // name.
                settings[$"Dos{formattedDose}ExchangeRate"] = $"{(int)dos.ExchangeRate}";

                float levelDb = dos.ThresholdLevel;
                // When the threshold is disabled, the resource "off" text is written instead of
                // the level. If FormatValue returns null, an empty string is written.
                string formattedLevelDb = dos.ThresholdEnabled ? FormatValue(levelDb, 1, 999) ?? "" : Resources.GIDS_off;
                settings[$"Dos{formattedDose}ThresholdLevel"] = formattedLevelDb;
                levelDb = dos.CriterionLevel;
                formattedLevelDb = FormatValue(levelDb, 1, 999) ?? "";
                settings[$"Dos{formattedDose}CriterionLevel"] = formattedLevelDb;

                // Shift time is written unformatted, as the stored value's text.
                string formattedTime = $"{dos.ShiftTime}";
                settings[$"Dos{formattedDose}ShiftTime"] = formattedTime;
            }

            return settings;
        }

        public JObject GetAlarmSettingsAsJson()
        {
            // Convenience overload that starts from an empty object.
            return GetAlarmSettingsAsJson(new JObject());
        }

        public JObject GetAlarmSettingsAsJson(JObject? settings)
        {
            // Same pattern as the dose loop: null becomes an empty object, and every alarm writes
            // into it under its own 1-based key.
            settings ??= new JObject();
            for (int alarm = 0; alarm < SpartanConstants.DoseAlarms; ++alarm)
            {
                settings = GetAlarmSettingsAsJson(settings, alarm);
            }
            return settings;
        }

        public JObject GetAlarmSettingsAsJson(JObject? settings, int alarm)
        {
            // A null object or an out-of-range alarm index leaves the object untouched and returns
            // it.
            if (settings != null && 0 <= alarm && alarm < SpartanConstants.DoseAlarms)
            {
                AlarmConfig_t dosAlarm = DoseAlarm[alarm];
                int formattedAlarm = alarm + 1;

                settings[$"Alarm{formattedAlarm}Enable"] = dosAlarm.Enabled ? $"{PropOnOff_t.PROP_ON}" : $"{PropOnOff_t.PROP_OFF}";
                settings[$"Alarm{formattedAlarm}LEDIndicator"] = dosAlarm.LEDIndicator ? $"{PropOnOff_t.PROP_ON}" : $"{PropOnOff_t.PROP_OFF}";
                // The source number is cast to DosAlarmSrc_t, so the enum name is written.
                settings[$"Alarm{formattedAlarm}Source"] = $"{(DosAlarmSrc_t)dosAlarm.Source}";

                float levelDb = dosAlarm.ActionLevel;
                string formattedLevelDb = FormatValue(levelDb, 1, 999) ?? "";
                settings[$"Alarm{formattedAlarm}ActionLevel"] = formattedLevelDb;
                levelDb = dosAlarm.LimitLevel;
                formattedLevelDb = FormatValue(levelDb, 1, 999) ?? "";
                settings[$"Alarm{formattedAlarm}LimitLevel"] = formattedLevelDb;
            }

            return settings;
        }

        public JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, float? runTimeNullable = null)
        {
            // Passes a null summary, which the next overload replaces with an empty object.
            return GetDoseSummaryAsJson(overallData, null, runTimeNullable);
        }

        public JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, JObject? summary, float? runTimeNullable = null)
        {
            summary ??= new JObject();

            // When no dose channel is enabled, the loop is skipped and the object comes back with
            // no dose keys added.
            if (AnyDoseEnabled)
            {
                for (int dose = 0; dose < SpartanConstants.DoseChannels; ++dose)
                {
                    summary = GetDoseSummaryAsJson(overallData, summary, dose, runTimeNullable);
                }
            }

            return summary;
        }

        public JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, JObject? summary, int dose, float? runTimeNullable = null)
        {
            // Without an explicit run time, overallCount stands in for it. This value is only used
            // as the divisor for the exposure level below.
            float runTime = runTimeNullable ?? (float)overallData.overallCount;

            if (summary != null && 0 <= dose && dose < SpartanConstants.DoseChannels)
            {
                SpartanDoseCriteria_t doseCriteria = DoseCriteria[dose];
                // Disabled channels add no keys, so a summary can have gaps such as Dose1 and
                // Dose3 with no Dose2.
                if (doseCriteria.Enabled)
                {
                    // Criterion and shift times are stored in hours and converted to seconds here.
                    // For example, 8 becomes 8 × SecondsPerHour.
                    float criterionTime = doseCriteria.CriterionTime * SlmConstants.SecondsPerHour;
                    float shiftTime = doseCriteria.ShiftTime * SlmConstants.SecondsPerHour;
                    float doseTime = overallData.twa[dose].time;

                    int doseIndex = dose + 1;

                    // Only mode 0 gets the Lavg, TWA and DOSE family of keys. Every enabled
                    // channel, in any mode, gets the LEP/LEX pair below.
                    if ((int)doseCriteria.Mode == 0)
                    {
                        float criterionLevelLinear = doseCriteria.CriterionLevel;
                        float exchangeRateConstant = GetExchangeRateConstant(doseCriteria.ExchangeRate);
                        // The channel's accumulated TWA level is converted from linear to decibels
                        // before any formatting.
                        float twaLevel = overallData.twa[dose].level.ToDecibels(false);

                        summary[$"Dose{doseIndex}Lavg"] = FormatValue(twaLevel, 1, 999) ?? "";
                        // TWA and DOSE use the time this channel actually accumulated. The
                        // projected PTWA and PDOSE below use the full shift time instead.
                        summary[$"Dose{doseIndex}TWA"] = GetFormattedTwa(twaLevel, doseTime, criterionTime, exchangeRateConstant);
                        summary[$"Dose{doseIndex}PTWA"] = GetFormattedTwa(twaLevel, shiftTime, criterionTime, exchangeRateConstant);
                        summary[$"Dose{doseIndex}DOSE"] = GetFormattedDose(twaLevel, doseTime, criterionTime, exchangeRateConstant, criterionLevelLinear);
                        summary[$"Dose{doseIndex}PDOSE"] = GetFormattedProjectedDose(twaLevel, shiftTime, criterionTime, exchangeRateConstant, criterionLevelLinear);
                    }

                    int freqWeighting = (int)doseCriteria.FreqWeighting;
                    // The channel's frequency weighting is used as an index into the detector
                    // array. That detector's linear level is divided by the run time to give an
                    // average, which is then converted to decibels.
                    float lex8HdB = overallData.detectors[freqWeighting].linear.level / runTime;
                    lex8HdB = lex8HdB.ToDecibels(false);

                    // The measured dose time gives the LEPd/LEX value, and the shift time gives
                    // the projected PLEPd/PLEX value.
                    summary[$"Dose{doseIndex}LEPd_LEX"] = GetFormattedLepd(lex8HdB, doseTime, criterionTime);
                    summary[$"Dose{doseIndex}PLEPd_PLEX"] = GetFormattedLepd(lex8HdB, shiftTime, criterionTime);
                }
            }

            return summary;
        }

        public JObject GetMeasSettingsAsJson()
        {
            // Starts from the dose settings object, so dose keys come first.
            JObject settings = GetDoseSettingsAsJson();

            if (MeterType.Is730())
            {
                // Alarm keys are added to the same object only on 730 meters.
                settings = GetAlarmSettingsAsJson(settings);
            }

            // Both branches are cast to JToken so the conditional has a single type. An enabled
            // interval is stored as its own token, and a disabled one as the literal "PROP_OFF".
            settings["MeasHistInterval"] = IsMeasHistEnabled() ? (JToken)MeasHistInterval : (JToken)"PROP_OFF";

            // The raw enum number is stored next to the display text below.
            settings["OBAEnableEnum"] = (int)MeasSettings.OBAEnable;
            // On 730 meters the octave setting is read as on/off. On other meters PROP_11 maps to
            // full-octave text, PROP_13 to third-octave text, and anything else to "PROP_OFF".
            settings["OBAEnable"] = MeterType.Is730()
                ? $"{(PropOnOff_t)MeasSettings.OBAEnable}"
                : PropObaSetting_t.PROP_11 == MeasSettings.OBAEnable ? Resources.GIDS_fullOctave
                : PropObaSetting_t.PROP_13 == MeasSettings.OBAEnable ? Resources.GIDS_thirdOctave
                : "PROP_OFF";
            settings["OBAFrequencyWeighting"] = $"{(FreqWeighting_t)ObaFreqWeighting}";
            settings["OBATimeWeight"] = $"{(DetectorSelect_t)ObaTimeWeighting}";

            settings["TimeHistoryEnable"] = TimeHistoryEnabled ? $"{PropOnOff_t.PROP_ON}" : $"{PropOnOff_t.PROP_OFF}";
            settings["TimeHistoryPeriod"] = GetDurationPeriod(TimeHistoryPeriod);

            if (MeterType.IsX21())
            {
                // Uses localized on/off resource text, unlike the other enable keys, which use
                // enum names.
                settings["TimeHistOBAEnable"] = TimeHistoryObaEnabled ? Resources.GIDS_on : Resources.GIDS_off;
                settings["TimeHistMinMax"] = ((MinMaxSelect_t)TimeHistoryMinMax).GetLocalizedDisplayString() ?? "";
            }

            settings["EventSoundRecEnable"] = EventSoundEnabled ? $"{PropOnOff_t.PROP_ON}" : $"{PropOnOff_t.PROP_OFF}";
            settings["SoundRecTrigSrc"] = SoundRecTriggerSource;
            // If FormatValue returns null, the concatenation produces just " dB".
            settings["SoundRecTrigLvl"] = FormatValue(SoundRecTriggerLevel, 1, 999) + " dB";
            settings["SoundRecMinInterval"] = $"{SoundRecMinInterval} s";
            settings["SoundRecFormat"] = $"{AudioBitRate}-bit";
            settings["SoundRecSampleRate"] = $"{AudioSampleRate} Hz";
            settings["SoundRecLength"] = $"{SoundRecEventPeriod} s";
            settings["SoundRecPreTrigger"] = $"{SoundRecPreEventPeriod} s";

            // An empty-valued key placed before the exceedance group. The keys that follow belong
            // to it.
            settings["ExceedanceSettings"] = "";
            settings["FrequencyWeighting"] = $"{(FreqWeighting_t)FreqWeighting}";
            settings["TimeWeighting"] = $"{(DetectorSelect_t)TimeWeighting}";
            settings["PeakWeighting"] = $"{(PeakWeighting_t)PeakWeighting}";
            settings["SPL1"] = FormatValue(SPL1, 1, 999) ?? "";
            settings["SPL2"] = FormatValue(SPL2, 1, 999) ?? "";
            settings["Peak1"] = FormatValue(Peak1, 1, 999) ?? "";
            settings["Peak2"] = FormatValue(Peak2, 1, 999) ?? "";
            settings["Peak3"] = FormatValue(Peak3, 1, 999) ?? "";

            settings["TimerSettings"] = "";
            settings["TimerMode"] = $"{(TimerMode_t)TimerMode}";
            // Only the keys for the active timer mode are written. Manual mode adds nothing beyond
            // TimerMode.
            switch (TimerMode)
            {
                case TimerMode.TimedStop:
                    settings["TimedStopDuration"] = getHHMMSSDuration((uint)TimedStopDuration);
                    break;

                case TimerMode.Daily:
                    settings["TimerStartDate"] = getDate(TimerStartDate);
                    settings["TimerStopDate"] = getDate(TimerStopDate);

                    settings["Timer1StartTime"] = getHHMMSS((uint)Timer1StartTime);
                    settings["Timer1StopTime"] = getHHMMSS((uint)Timer1StopTime);
                    settings["Timer2Enable"] = !Timer2Enabled ? PropOnOff_t.PROP_OFF.GetLocalizedDisplayString() ?? "" : PropOnOff_t.PROP_ON.GetLocalizedDisplayString() ?? "";
                    if (Timer2Enabled)
                    {
                        settings["Timer2StartTime"] = getHHMMSS((uint)Timer2StartTime);
                        settings["Timer2StopTime"] = getHHMMSS((uint)Timer2StopTime);
                    }
                    settings["Timer3Enable"] = !Timer3Enabled ? PropOnOff_t.PROP_OFF.GetLocalizedDisplayString() ?? "" : PropOnOff_t.PROP_ON.GetLocalizedDisplayString() ?? "";
                    // Timer 3 times are written only when Timer 2 is also enabled. The
                    // Timer3Enable flag itself is always written.
                    if (Timer2Enabled && Timer3Enabled)
                    {
                        settings["Timer3StartTime"] = getHHMMSS((uint)Timer3StartTime);
                        settings["Timer3StopTime"] = getHHMMSS((uint)Timer3StopTime);
                    }
                    if (MeterType.Is730())
                    {
                        // The merge flag exists only in the 730 output.
                        settings["DailyTimerMerge"] = !DailyTimerMerged ? PropOnOff_t.PROP_OFF.GetLocalizedDisplayString() ?? "" : PropOnOff_t.PROP_ON.GetLocalizedDisplayString() ?? "";
                    }
                    break;

                case TimerMode.Continuous:
                    settings["AutoStoreInterval"] = ContinuousInterval.GetLocalizedDisplayString() ?? "";
                    break;

                case TimerMode.Manual:
                    break;
            }

            if (MeterType.IsX21())
            {
                // Percentiles are filled on demand. If they are still null afterwards, each LN key
                // below falls back to formatting 0.
                if (LnPercentiles == null)
                {
                    SetLnPercentiles();
                }

                settings["LNs"] = "";
                settings["LNEnable"] = LnEnabled ? $"{PropOnOff_t.PROP_ON}" : $"{PropOnOff_t.PROP_OFF}";
                settings["LNFrequencyWeighting"] = $"{(FreqWeighting_t)LnFreqWeighting}";
                settings["LNTimeWeighting"] = $"{(DetectorSelect_t)LnTimeWeighting}";
                // One key per percentile, LN1 through LN{NumLn}.
                for (var i = 0; i < SpartanConstants.NumLn; i++)
                {
                    var key = $"LN{i + 1}";
                    settings[key] = FormatValue(LnPercentiles?[i] ?? 0, 1, 999);
                }

                // Day, evening and night start times plus the two penalties are written only when
                // IsCommunityNoiseAvailable() returns true.
                if (IsCommunityNoiseAvailable())
                {
                    settings["Community"] = "";
                    settings["DayTime"] = getHHMMSS((uint)DayTime);
                    settings["EveningTime"] = getHHMMSS((uint)EveningTime);
                    settings["NightTime"] = getHHMMSS((uint)NightTime);
                    settings["EveningPenalty"] = EveningPenalty;
                    settings["NightPenalty"] = NightPenalty;
                }

                settings["Markers"] = "";
                // The number of marker keys follows the length of the Markers array: Marker1 up to
                // Marker{Length}.
                for (var i = 0; i < Markers.Length; i++)
                {
                    var key = $"Marker{i + 1}";
                    settings[key] = Markers[i];
                }

                settings["RoomAcousticsEnable"] = RoomAcousticsEnable;
            }

            return settings;
        }

        public JObject GetOverallSummaryAsJson(OverallDataSpartan_t overallData, double? runTimeNullable = null)
        {
            // Starts the overall summary from an empty object and passes the optional run time
            // through unchanged.
            return GetOverallSummaryAsJson(overallData, new JObject(), runTimeNullable);
        }

        #endregion JsonOutput
    }
}
