/*
 * Writes the record's instrument settings into an Excel worksheet as labelled sections. Each
 * section method writes a heading row spanning column 1 to
 * SpartanConstants.SpreadsheetDefaultLastColumn, then one summary row per setting. It advances the
 * row counter as it goes and hands back the next free row, either as a return value or through a
 * ref parameter, so a caller can chain sections down the sheet. Values come from the shared
 * Record, and labels come from localized Resources strings. Most sections catch any exception, so
 * a failure partway through ends only that section and keeps the rows already written.
 */
using System;
using System.Collections.Generic;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.PrileNix.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.PrileNix;

public partial class Mx21XlsxExport:SpartanXlsxExport,IMx21XlsxExport
{
    #region implemnetations

    /// <summary>
    /// Writes the overall settings block starting at row r and returns the first row after it. Some
    /// rows appear only when an option is installed, so the count of rows written depends on the
    /// record.
    /// </summary>
    public override int AddOverallSettingsSection(IXLWorksheet ws, int r, int c)
    {
        try
        {
            // The field keeps the row of this section's heading, before r is advanced.
            _overallSettingsRow = r;

            string sVal = Resources.GIDS_overallSettings;
            AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
            r++;
                
            sVal = Resources.GIDS_measurementHistory;
            // Both the value and the unit start as the disabled state and are replaced only when
            // measurement history is on.
            string strFormattedValue = Resources.GIDS_disabled;
            string unit = string.Empty;

            
            if(Record.IsMeasHistEnabled())
            {
                uint measInterval = Record.MeasHistInterval;
                // Intervals of at least a week show the manual run-mode text with no unit.
                // Intervals up to an hour show whole minutes, and longer ones show whole hours;
                // integer division truncates. Assuming 60 and 3600 for the minute and hour
                // constants: 900 gives "15" m, exactly 3600 gives "60" m, and 5400 gives "1" h,
                // not 1.5.
                strFormattedValue = (measInterval >= LDConstants.SecondsPerWeek ? Resources.GIDS_runModeManual : 
                    measInterval <= LDConstants.SecondsPerHour ? $"{measInterval / LDConstants.SecondsPerMinute}" : $"{measInterval / LDConstants.SecondsPerHour}");
                unit = (measInterval >= LDConstants.SecondsPerWeek ? string.Empty : measInterval <= LDConstants.SecondsPerHour ? "m" : "h");
            }
            AddSummaryRow(ws, r, c, sVal, strFormattedValue, unit);
            // Column 3 of this row is left-aligned explicitly, no matter what c is, so the numeric
            // interval lines up with the text values in the other rows.
            ws.Cell( r, 3 ).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            r++;
                
            sVal = "OBA";
            strFormattedValue = Record.MeasSettings.OBAEnable.GetLocalizedDisplayString(true);
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal = Resources.GIDS_obaFreqWeight;
            strFormattedValue = Record.ObaFreqWeighting.GetLocalizedDisplayString(true);
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal = Resources.GIDS_obaMinMaxDetector;
            strFormattedValue = Record.ObaTimeWeighting.GetLocalizedDisplayString(true);
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal = Resources.GIDS_timeHistObaEnable;
            strFormattedValue = Record.TimeHistoryObaEnabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal = Resources.GIDS_TIME_HISTORY;
            strFormattedValue = Resources.GIDS_disabled;
            // The unit is reset because it may still hold "m" or "h" from the measurement history
            // row.
            unit = string.Empty;
            if( Record.TimeHistoryEnabled)
            {
                float thPeriod = Record.GetTimeHistoryPeriod();
                // The period is scaled to ms, s, m or h by size. Below one second it becomes whole
                // milliseconds, truncated by the int cast. The minute and hour branches use float
                // division, so fractions survive: assuming 60 and 3600, 300 gives "5" m and 5400
                // gives "1.5" h, while 0.125 gives "125" ms.
                if(thPeriod < 1.0f)
                {
                    thPeriod = (int)(thPeriod * LDConstants.MilliPerSecond);
                    unit = "ms";
                }
                else if(thPeriod < LDConstants.SecondsPerMinute)
                {
                    unit = "s";
                }
                else if(thPeriod < LDConstants.SecondsPerHour)
                {
                    thPeriod /= LDConstants.SecondsPerMinute;
                    unit = "m";
                }
                else 
                {
                    thPeriod /= LDConstants.SecondsPerHour;
                    unit = "h";
                }
                // The float is formatted with default formatting, so fractional minutes or hours
                // can print several decimals.
                strFormattedValue = $"{thPeriod}";
            }
                    
            AddSummaryRow(ws, r, c, sVal, strFormattedValue, unit);
            r++;
                
            sVal = Resources.GIDS_minMaxInTimeHistory;
            strFormattedValue = Record.TimeHistoryMinMax.GetLocalizedDisplayString(true);
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            // This row is written only when the room acoustics option is installed; otherwise it
            // is skipped and every later row shifts up by one.
            if(Record.IsRoomAcousticsOptionInstalled())
            {
                sVal = Resources.GIDS_RoomAcoustics;
                        
                var raEnables = new List<RaEnable>();
                
                if (Record.IsRaNcEnabled())
                {
                    raEnables.Add(RaEnable.Nc);
                }

                if (Record.IsRaRcEnabled())
                {
                    raEnables.Add(RaEnable.Rc);
                }

                if (Record.IsRaNrEnabled())
                {
                    raEnables.Add(RaEnable.Nr);
                }
                // string.Join prints the enum member names in the fixed order Nc, Rc, Nr, for
                // example "Nc, Nr". An empty list falls back to the disabled text.
                strFormattedValue = raEnables.Count > 0 ? string.Join(", ", raEnables) : Resources.GIDS_disabled;
                        
                        
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            }

            sVal = Resources.GIDS_backErase;
            strFormattedValue = Record.IsBackEraseEnabled() ? Resources.GIDS_enabled : Resources.GIDS_disabled;
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
        }
        catch (Exception ex)
        {
            // Any exception ends the section here; the returned r is the row that was about to be
            // written when it was thrown.
            ex.ToFullExceptionString( int.MaxValue);
        }
        return r;
    }
    
    /// <summary>
    /// Returns the row after the sound recording block. The heading is written outside the try, so
    /// it stays even if reading a setting throws.
    /// </summary>
    public override int AddSoundRecordSettingsSection(IXLWorksheet ws, int r, int c)
    {
        var sVal = Resources.GIDS_SoundRecordSettings;
        AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
        r++;
        
        try
        {
         
            sVal = Resources.GIDS_eventSoundRecordEnable;
            var enabled = Record.EventSoundEnabled? Resources.GIDS_enabled : Resources.GIDS_disabled;

            AddSummaryRow(ws, r, c, sVal, enabled);
            r++;
            
            sVal =Resources.GIDS_soundRecordTriggerSource;
            // The trigger source is cast through int into the SoundRecTriggerSource enum, so its
            // display string comes from that enum's member with the same numeric value.
            string strFormattedValue = ((SoundRecTriggerSource)(int)Record.SoundRecTriggerSource).GetDisplayString(true);
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal =Resources.GIDS_soundRecordTriggerLevel??"";
            // Here the " dB" unit is appended to the value text itself rather than passed as
            // AddSummaryRow's separate unit argument.
            strFormattedValue = Record.FormatValue(Record.SoundRecTriggerLevel)+" dB";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_SOUND_RECORD_LENGTH;
            // The durations are shown as raw numbers followed by the localized word for seconds.
            strFormattedValue = $"{Record.SoundRecEventPeriod} {Resources.GIDS_SECONDS}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_SOUND_RECORD_PRETRIGGER;
            strFormattedValue = $"{Record.SoundRecPreEventPeriod} {Resources.GIDS_SECONDS}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_POST_RECORDING_HOLDOFF;
            strFormattedValue = $"{Record.SoundRecMinInterval} {Resources.GIDS_SECONDS}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_AUDIO_FORMAT;
            strFormattedValue = Record.SoundRecFormat.GetDisplayString(true)??"";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_AUDIO_SAMPLE_RATE;
            strFormattedValue = Record.SoundRecSampleRate.GetDisplayString(true) + " Hz";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString( int.MaxValue);
        }
        return r;
    }
    
    /// <summary>
    /// Writes weightings and threshold levels and returns the next free row. The weightings use
    /// their default ToString text, not the localized display strings used in the overall section.
    /// </summary>
    public override int AddExceedanceSettingsSection(IXLWorksheet ws, int r, int c)
    {
        var sVal = Resources.GIDS_exceedanceSettings;
        AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
        r++;
        
        try
        {
            var freqWeighting = $"{Record.FreqWeighting}";
         
            sVal = Resources.GIDS_frequencyWeighting;
            var enabled = freqWeighting;
            AddSummaryRow(ws, r, c, sVal, enabled);
            r++;
            
            var detector = $"{Record.TimeWeighting}";
            sVal =Resources.GIDS_detector;
            string strFormattedValue = detector;
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            var peakWeighting = $"{Record.PeakWeighting}";
            sVal =Resources.GIDS_peakWeighting;
            strFormattedValue = peakWeighting;
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;

            var unitdB = "dB";
            sVal =Resources.GIDS_exceedanceThreshold+" (SPL1)";
            // The F1 format gives one decimal, so 85 becomes "85.0"; the dB unit goes in the
            // separate unit argument.
            strFormattedValue = $"{Record.SPL1:F1}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue, unitdB);
            r++;
            
            sVal =Resources.GIDS_exceedanceThreshold+ " (SPL2)";
            strFormattedValue = $"{Record.SPL2:F1}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue, unitdB);
            r++;
            
            // The label is built as the threshold text followed by the localized peak word and an
            // index in parentheses, producing three rows numbered 1 to 3.
            sVal =Resources.GIDS_peakExceedanceThreshold+ " (" + Resources.GIDS_peak + "1)";
            strFormattedValue = $"{Record.Peak1:F1}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue, unitdB);
            r++;
            
            sVal =Resources.GIDS_peakExceedanceThreshold+ " (" + Resources.GIDS_peak + "2)";
            strFormattedValue = $"{Record.Peak2:F1}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue, unitdB);
            r++;

            sVal =Resources.GIDS_peakExceedanceThreshold+ " (" + Resources.GIDS_peak + "3)";
            strFormattedValue = $"{Record.Peak3:F1}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue, unitdB);
            r++;
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString( int.MaxValue);
        }
        return r;
    }
    
    /// <summary>
    /// Writes the heading, then delegates to the method for the record's timer mode, which writes
    /// the rest and returns the next row. The switch itself is outside any try.
    /// </summary>
    public override int AddTimerSettingsSection(IXLWorksheet ws, int r, int c)
    {
        var sVal = Resources.GIDS_timerSettings;
        AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
        r++;
        
        switch (Record.TimerMode)
            {
            case TimerMode.Manual: r = AddManualModeSettings( ws, r, c);
                break;
            case TimerMode.TimedStop: r = AddTimedStopModeSettings(ws, r, c);
                break;
            case TimerMode.Daily: r = AddDailyModeSettings( ws, r, c);
                break;
            case TimerMode.Continuous: r = AddContinuousModeSettings(ws, r, c);
                break;
            // An unrecognized timer mode yields a single row showing the unknown text, so the
            // section still has a body.
            default: sVal = Resources.GIDS_timerMode;
                string strFormattedValue = Resources.GIDS_UNKNOWN;
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
                break;
            }
        return r;
    }
    
    /// <summary>
    /// Writes the daily timer rows and returns the next free row. The rows for mode, dates, timer 1
    /// times and the timer 2 and 3 enable flags are always written: seven rows. Timer 2's times add
    /// two more rows when it is enabled, and timer 3's times add two more only when both timers 2
    /// and 3 are enabled. That gives 7, 9 or 11 rows in all.
    /// </summary>
    public override int AddDailyModeSettings(IXLWorksheet ws, int r, int c)
    {
        try
        {
            var sVal = Resources.GIDS_timerMode;
            string strFormattedValue = Resources.GIDS_dailyTimer;
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal =Resources.GIDS_timerStartDate;
            strFormattedValue  = TaldeFen.GetFormattedDate(Record.TimerStartDate, "yyyy-MM-dd");
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal =Resources.GIDS_timerStopDate;
            strFormattedValue  = TaldeFen.GetFormattedDate(Record.TimerStopDate, "yyyy-MM-dd");
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal = string.Format(Resources.GIDS_timerXStartTime, "1");
            // Times are cast to uint before formatting, so the stored value must be a non-negative
            // count that fits the formatter's input.
            strFormattedValue  = TaldeFen.GetFormattedTime((uint)Record.Timer1StartTime, "HHH:mm:ss");
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal = string.Format(Resources.GIDS_timerXStopTime, "1");
            strFormattedValue  = TaldeFen.GetFormattedTime((uint)Record.Timer1StopTime, "HHH:mm:ss");
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            sVal = string.Format(Resources.GIDS_timerXEnable, "2");
            strFormattedValue  = Record.Timer2Enabled ? Resources.GIDS_enable : Resources.GIDS_disabled;
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            if (Record.Timer2Enabled) 
            { 
                sVal = string.Format(Resources.GIDS_timerXStartTime, "2");
                strFormattedValue  = TaldeFen.GetFormattedTime((uint)Record.Timer2StartTime, "HHH:mm:ss");
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
                    
                sVal = string.Format(Resources.GIDS_timerXStopTime, "2");
                strFormattedValue  = TaldeFen.GetFormattedTime((uint)Record.Timer2StopTime, "HHH:mm:ss");
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            }                
            sVal = string.Format(Resources.GIDS_timerXEnable, "3");
            strFormattedValue  = Record.Timer3Enabled ? Resources.GIDS_enable : Resources.GIDS_disabled;
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            // Timer 3's times are listed only if timer 2 is also enabled; with timer 3 on and
            // timer 2 off, only its enable row appears.
            if (Record.Timer2Enabled && Record.Timer3Enabled)
            {
                sVal = string.Format(Resources.GIDS_timerXStartTime, "3");
                strFormattedValue  = TaldeFen.GetFormattedTime((uint)Record.Timer3StartTime, "HHH:mm:ss");
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
                    
                sVal = string.Format(Resources.GIDS_timerXStopTime, "3");
                strFormattedValue  = TaldeFen.GetFormattedTime((uint)Record.Timer3StopTime, "HHH:mm:ss");
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString( int.MaxValue);
        }
        return r;
    }
    
    /// <summary>
    /// Takes the row by ref and returns nothing, so the caller's row variable ends after the last
    /// marker row written, even if an exception stops the loop early.
    /// </summary>
    public void AddMarkersSettingsSection(IXLWorksheet ws, ref int r, int c)
    {
        var sVal = Resources.GIDS_marker;
        AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
        r++;

        var markerString = "";
        try
        {
            // Each marker N from 1 to SlmConstants.NumMarkers is read from the JSON path
            // OverallFile.settings.meas.MarkerN. A missing intermediate object throws and ends the
            // loop, while a missing leaf gives a null string for that row.
            var jsonObject = Record.GetOverallDataJson();
            for (var i = 1; i <= SlmConstants.NumMarkers; i++)
            {
                sVal = Resources.GIDS_marker + " " + i;
                markerString = (string)jsonObject["OverallFile"]["settings"]["meas"]["Marker" + i];
                AddSummaryRow(ws, r, c, sVal, markerString);
                r++;
            }
        }
        catch(Exception ex)
        {
            ex.ToFullExceptionString( int.MaxValue);
        }
    }

    /// <summary>
    /// The ref-based version of the sound recording block. It lists the sample rate before the
    /// format and adds a gain row for PCM16 recordings. Because r is passed by ref, the caller sees
    /// every row advance made before any exception.
    /// </summary>
    public void AddSoundRecordSettingsSection(IXLWorksheet ws, ref int r, int c)
    {
        var sVal = Resources.GIDS_SoundRecordSettings;
        AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
        r++;
        
        try
        {
         
            sVal = Resources.GIDS_eventSoundRecordEnable;
            var enabled = Record.EventSoundEnabled? Resources.GIDS_enabled : Resources.GIDS_disabled;

            AddSummaryRow(ws, r, c, sVal, enabled);
            r++;
            
            sVal =Resources.GIDS_soundRecordTriggerSource;
            string strFormattedValue = ((SoundRecTriggerSource)(int)Record.SoundRecTriggerSource).GetDisplayString(true);
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal =Resources.GIDS_soundRecordTriggerLevel??"";
            strFormattedValue = Record.FormatValue(Record.SoundRecTriggerLevel)+" dB";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_SOUND_RECORD_LENGTH;
            strFormattedValue = $"{Record.SoundRecEventPeriod} {Resources.GIDS_SECONDS}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_SOUND_RECORD_PRETRIGGER;
            strFormattedValue = $"{Record.SoundRecPreEventPeriod} {Resources.GIDS_SECONDS}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_POST_RECORDING_HOLDOFF;
            strFormattedValue = $"{Record.SoundRecMinInterval} {Resources.GIDS_SECONDS}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_AUDIO_SAMPLE_RATE;
            strFormattedValue = Record.SoundRecSampleRate.GetDisplayString(true) + " Hz";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
            
            sVal = Resources.GIDS_AUDIO_FORMAT;
            strFormattedValue = Record.SoundRecFormat.GetDisplayString(true)??"";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue);
            r++;
                
            // The gain row exists only for the Pcm16 format, so this section's length depends on
            // the audio format.
            if (Record.SoundRecFormat == SoundRecFormat.Pcm16)
            {
                sVal = Resources.GIDS_gain;
                strFormattedValue = Record.MeasSettings.SoundRecGain.GetDisplayString(true) + " dB";
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString( int.MaxValue);
        }
    }

    /// <summary>
    /// Writes the Ln block and returns the next free row: an enable row, one row per Ln index, then
    /// the frequency and time weighting rows.
    /// </summary>
    public int AddLnSettingsSection(IXLWorksheet ws, int r, int c)
    {
        string sVal = Resources.GIDS_LnSettings;
        AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
        r++;
        
        try
        {
         
            sVal = Resources.GIDS_LnEnable;
            string enabled = Record.LnEnabled? Resources.GIDS_enabled : Resources.GIDS_disabled;

            AddSummaryRow(ws, r, c, sVal, enabled);
            r++;
            
            // Labels run "Ln 1" up to SpartanConstants.NumLn, with a "%" unit.
            for (var i = 0; i < SpartanConstants.NumLn; i++)
            {
                sVal = $"{"Ln"} {(i+1)}";
                // A null percentile array prints "0.0" for every entry. If the array has fewer
                // than NumLn items, the index throws, so the remaining Ln rows and both weighting
                // rows are not written.
                string strFormattedValue = $"{Record.LnPercentiles?[i]??0:F1}";
                AddSummaryRow(ws, r, c, sVal, strFormattedValue, "%");
                r++;
            }
            
            sVal =Resources.GIDS_LnFreqWeight;
            string strFormattedValue2 = $"{Record.LnFreqWeighting}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue2);
            r++;
            
            sVal =Resources.GIDS_LnTimeWeight;
            strFormattedValue2 = $"{Record.LnTimeWeighting}";
            AddSummaryRow(ws, r, c, sVal, strFormattedValue2);
            r++;
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString( int.MaxValue);
        }
        return r;
    }
    
    /// <summary>
    /// Adds nothing, not even the heading, when community noise is unavailable; r is then returned
    /// unchanged.
    /// </summary>
    public int AddCommunityNoiseSettingsSection(IXLWorksheet ws, int r, int c)
    {
        if(Record.IsCommunityNoiseAvailable())
        {
            var sVal = Resources.GIDS_communityNoise;
            AddSectionHeadingRow(ws, r, 1, sVal, SpartanConstants.SpreadsheetDefaultLastColumn);
            r++;
        
            try
            {
                sVal = Resources.GIDS_DayTime;
                // The day, evening and night start times use the same uint cast and
                // hours-minutes-seconds format as the timer rows.
                var enabled = TaldeFen.GetFormattedTime((uint)Record.DayTime, "HHH:mm:ss");

                AddSummaryRow(ws, r, c, sVal, enabled);
                r++;
            
                sVal =Resources.GIDS_EveningTime;
                string strFormattedValue = TaldeFen.GetFormattedTime((uint)Record.EveningTime, "HHH:mm:ss");
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            
                sVal =Resources.GIDS_NightTime;
                strFormattedValue = TaldeFen.GetFormattedTime((uint)Record.NightTime, "HHH:mm:ss");
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            
                // For the penalties, the dB unit is part of the label, and the value is formatted
                // to one decimal.
                sVal = Resources.GIDS_EveningPenalty + " (dB)";
                strFormattedValue = $"{Record.EveningPenalty:F1}";
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            
                sVal = Resources.GIDS_NightPenalty + " (dB)";
                strFormattedValue = $"{Record.NightPenalty:F1}";
                AddSummaryRow(ws, r, c, sVal, strFormattedValue);
                r++;
            }
            catch (Exception ex)
            {
                // An exception keeps the heading and any rows written so far; r returns the row
                // reached when it was thrown.
                ex.ToFullExceptionString( int.MaxValue);
            }

        }
        return r;
    }
    
    #endregion
}
