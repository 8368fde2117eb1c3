using Humanizer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels.FileManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppResources = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SDK.LDViewModelsStd.Utilities
{
    /// <summary>
    /// Pushes one parsed settings file to each meter in turn, building a single running log in
    /// settingsArgs.Message and raising SendMessage after each step so listeners always see the
    /// whole log so far.
    /// </summary>
    public class PushSpartanSettings
    {
        /// <summary>
        /// Recreated on every push; its IsVisible flag is toggled around each meter so the progress
        /// display covers one meter at a time.
        /// </summary>
        private ProgressPushArgs progArgs;

        /// <summary>
        /// Checked only at the start of each meter, so a meter already being written finishes all
        /// three transfers before the loop stops.
        /// </summary>
        public bool CancelPush { get; set; }

        /// <summary>
        /// Raised without a null check, so a handler must be attached before PushSettings is
        /// called.
        /// </summary>
        public event UpdateHandler SendMessage;

        /// <summary>
        /// Also raised without a null check; attach a handler before pushing.
        /// </summary>
        public event UpdateHandlerBar SendProgress;

        /// <summary>
        /// The file is read and trimmed once, then the same JObjects are sent to every meter, so
        /// any edit below applies to all meters alike.
        /// </summary>
        public async Task PushSettings<T, M>(IList<T> list, JsonSettingsFileIO settingsFileInteractions, string filePathName, bool isX21)
            where T : ISpartanMeterViewModel<M>
            where M : class, ISpartanMeterModel
        {
            // Collects the failure text for one meter; it is cleared at the start of each meter.
            var msgString = string.Empty;
            var settingsArgs = new SettingsPushArgs();
            progArgs = new ProgressPushArgs();
            var newLineStr = Environment.NewLine;
            settingsArgs.Message = string.Empty;

            // ReadSettingsFile parses the properties out of each file and puts them into one of the settings properties
            var settingsProps = settingsFileInteractions.ReadSettingsFile(filePathName);
            // A missing section is left null here and is reported by the null checks in the loop.
            var measProps = (JObject)settingsProps["MeasProps"];
            var sysProps = (JObject)settingsProps["SysProps"];
            var rptProps = (JObject)settingsProps["RptProps"];

            // These properties can't be pushed to the meter, so removing before push
            sysProps?.Remove("TAG_SERIAL");
            // Removing a tag that is absent is a no-op, so the same list works for files that lack
            // some of these tags.
            sysProps?.Remove("TAG_TIME");
            sysProps?.Remove("TAG_NOISE_LEVEL");
            sysProps?.Remove("TAG_DEVICE_NAME");
            sysProps?.Remove("TAG_ADMIN_PASS");
            sysProps?.Remove("TAG_OPTIONS");
            sysProps?.Remove("TAG_SENSITIVITY");
            sysProps?.Remove("TAG_MODEL");
            sysProps?.Remove("TAG_MODEL_INDEX");
            measProps?.Remove("TAG_TIME_HIST_METRIC");

            if (isX21 && measProps != null)  // X21 specific stuff
            {
                // Remove properties from settings that can't be transferred directly to the device
                sysProps?.Remove("TAG_DEVICE_DESCRIPTION");
                sysProps?.Remove("TAG_MIC_SENSITIVITY_DB");
                sysProps?.Remove("TAG_CERT_SENSITIVITY_DB");
                sysProps?.Remove("TAG_MIC_SENSITIVITY_MV");
                sysProps?.Remove("TAG_CERT_SENSITIVITY_MV");
                sysProps?.Remove("TAG_MIC_SERIAL");
                sysProps?.Remove("TAG_MIC_MODEL");
                sysProps?.Remove("TAG_MIC_SELECT");
                sysProps?.Remove("TAG_PREAMP_SERIAL");
                sysProps?.Remove("TAG_CUSTOM_MIC_NAME");
                sysProps?.Remove("TAG_CUSTOM_MIC_SENS_DB");
                sysProps?.Remove("TAG_CUSTOM_MIC_SENS_MV");
                sysProps?.Remove("TAG_CUSTOM_MIC_NOISE");
                measProps.Remove("TAG_MODEM_ENABLE");
                measProps.Remove("TAG_MODEM_PERIOD");
                measProps.Remove("TAG_MODEM_HOST");
                measProps.Remove("TAG_MODEM_PORT");
                measProps.Remove("TAG_MODEM_APN");
                measProps.Remove("TAG_EVENT_SR_ENABLE");
                measProps.Remove("TAG_EVENT_SR_MIN_INTERVAL");
                measProps.Remove("TAG_EVENT_SR_PERIOD");
                measProps.Remove("TAG_EVENT_SR_PRE_PERIOD");
                measProps.Remove("TAG_EVENT_SR_TRIG_LVL");
                measProps.Remove("TAG_EVENT_SR_TRIG_SRC");
                measProps.Remove("TAG_ALARM1_ACTION_LEVEL");
                measProps.Remove("TAG_ALARM2_ACTION_LEVEL");

                // Check format of settings daytime, eveningtime and nighttime. They are expected to
                // have the following format HH:MM.
                var dayTime = ((JValue)measProps[ "TAG_DAY_TIME" ]).Value.ToString();
                var eveTime = ((JValue)measProps[ "TAG_EVENING_TIME" ]).Value.ToString();
                var nigTime = ((JValue)measProps[ "TAG_NIGHT_TIME" ]).Value.ToString();
                // The check looks only at the day time; when it holds seconds, the evening and
                // night values are assumed to hold seconds too. For example 25200 seconds becomes
                // "07:00". The "hh" format wraps at 24 hours, so 90000 seconds would give "01:00".
                if (!dayTime.Contains(":"))
                {
                    var dayTimeSpan = TimeSpan.FromSeconds(double.Parse(dayTime));
                    var eveTimeSpan = TimeSpan.FromSeconds(double.Parse(eveTime));
                    var nigTimeSpan = TimeSpan.FromSeconds(double.Parse(nigTime));
                    ((JValue)measProps[ "TAG_DAY_TIME" ]).Value = dayTimeSpan.ToString(@"hh\:mm");
                    ((JValue)measProps[ "TAG_EVENING_TIME" ]).Value = eveTimeSpan.ToString(@"hh\:mm");
                    ((JValue)measProps[ "TAG_NIGHT_TIME" ]).Value = nigTimeSpan.ToString(@"hh\:mm");
                }
            }
            else if (!isX21 && measProps != null)    // X2 specific code
            {
                // Check for zero in front of seconds value for TAG_TIMED_STOP_DURATION.
                // This will cause problem with X2 when doing a push from more recent version
                // of ldview. If zero is present we will trim off and replace with a space.
                var duration = ((JValue)measProps[ "TAG_TIMED_STOP_DURATION" ]).Value.ToString();
                // Throws on an empty duration string. Only the first character is replaced, so
                // "05:00" is sent as " 5:00" and the string length stays the same.
                if (duration[ 0 ] == '0')
                {
                    duration = " " + duration.Substring(1);
                    ((JValue)measProps[ "TAG_TIMED_STOP_DURATION" ]).Value = duration;
                }
            }

            // Loop through each meter in the meter explorer
            foreach (var meter in list)
            {
                // Reset for each meter so one meter's failure does not mark the next one as
                // failed.
                var success = true;
                msgString = string.Empty;
                if (CancelPush)
                {
                    settingsArgs.Message += $"{newLineStr}{newLineStr}{AppResources.GIDS_settingsPushWasCancelled}";
                    SendMessage(this, settingsArgs);
                    break;
                }

                // Shown before any await for this meter and hidden only at the end of the loop
                // body, so an exception during a transfer leaves the progress display showing.
                progArgs.IsVisible = true;
                SendProgress(this, progArgs);
                // Separates each meter's section of the log from the previous one with a blank
                // line gap.
                if (!string.IsNullOrEmpty(settingsArgs.Message))
                {
                    settingsArgs.Message += $"{newLineStr}{newLineStr}{newLineStr}";
                }

                settingsArgs.Message += $"{AppResources.GIDS_pushingTo} '{meter.Nickname}'";
                SendMessage(this, settingsArgs);

                // If the meter is running, stop it and reset it so meter will accept settings.
                // I have noticed if the meter is not reset that on occasion the settings that are being
                // pushed are not are accepted by the device.
                if (isX21 ?
                    !(meter.RunMode == SpartanRunState.Stop || meter.RunMode == SpartanRunState.Reset) :
                    !(meter.RunMode == SpartanRunState.Stop || meter.RunMode == SpartanRunState.Reset))
                {
                    settingsArgs.Message += $"{newLineStr}{newLineStr}{AppResources.GIDS_stoppingResettingMeter}";
                    SendMessage(this, settingsArgs);
                    // Any state other than stopped or reset-paused is sent a Reset before settings
                    // are written. The check reads RunMode once and does not confirm that the
                    // reset took effect.
                    await meter.SetRunState((int)SpartanRunState.Reset);
                }

                // Don't attempt to transfer the sensitivity setting of measurement properties
                // file. It is parsed from a part of the file name for each settings file.
                // Will always be transferred from the system properties file.
                if (sysProps != null && sysProps.ContainsKey("TAG_SENSITIVITY"))
                    sysProps.Remove("TAG_SENSITIVITY");

                // Set only when the measurement section is null, and it then skips the system and
                // report transfers for that meter.
                var failure = false;

                // Transfer measurement, system and report properties files, but first we need to check that they exist.
                if (measProps != null)
                {
                    settingsArgs.Message += $"{newLineStr}   {AppResources.GIDS_sendingMeasProps}";
                    SendMessage(this, settingsArgs);

                    var args = await meter.SetSettings(new JObject() { { "MeasProperties", measProps } });
                    // A missing "Success" key makes this cast throw, so every SetSettings reply is
                    // expected to carry it.
                    if (!(bool)args["Success"])
                    {
                        msgString = $"   {AppResources.GIDS_measPropsFailedToTransfer}:{newLineStr}";
                        msgString = ProcessTransferResult(msgString, args);
                        success = false;
                    }
                }
                else
                {
                    failure = true;
                    settingsArgs.Message += $"{newLineStr}{AppResources.GIDS_unableToReadParseFile}{newLineStr}   {filePathName}";
                }

                if (sysProps != null && !failure)
                {
                    settingsArgs.Message += $"{newLineStr}   {AppResources.GIDS_sendingSysProps}";
                    SendMessage(this, settingsArgs);

                    var args = await meter.SetSettings(new JObject() { { "SysProperties", sysProps } });
                    if (!(bool)args["Success"])
                    {
                        if (!string.IsNullOrEmpty(msgString))
                        {
                            msgString += $"{newLineStr}{newLineStr}";
                        }
                        msgString += $"   {AppResources.GIDS_sysPropsFailedToTransfer}:{newLineStr}";
                        msgString = ProcessTransferResult(msgString, args);
                        success = false;
                    }
                }

                if (rptProps != null && !failure)
                {
                    settingsArgs.Message += $"{newLineStr}   {AppResources.GIDS_sendingRptProps}";
                    SendMessage(this, settingsArgs);

                    var args = await meter.SetSettings(new JObject() { { "RptProps", rptProps } });
                    if (!(bool)args["Success"])
                    {
                        if (!string.IsNullOrEmpty(msgString))
                        {
                            msgString += $"{newLineStr}{newLineStr}";
                        }
                        msgString += $"   {AppResources.GIDS_rptPropsFailedToTransfer}:{newLineStr}";
                        msgString = ProcessTransferResult(msgString, args);
                        success = false;
                    }
                }

                // Lastly update the settingsArgs.Message to indicate whether all settings transfered or not
                if (success)
                {
                    settingsArgs.Message += $"{newLineStr}      {AppResources.GIDS_settingsSuccessfullyUpdated}";
                }
                else
                {
                    // The log gets the accumulated failure text instead of the success line
                    // whenever any one of the three transfers failed.
                    settingsArgs.Message += $"{newLineStr}   {msgString}";
                }

                SendMessage(this, settingsArgs);
                progArgs.IsVisible = false;
                SendProgress(this, progArgs);
            }

            // After a cancel, the loop has already logged the cancellation, so the completion line
            // is skipped.
            if (!CancelPush)
            {
                settingsArgs.Message += $"{newLineStr}{newLineStr}{AppResources.GIDS_pushSettingsToAllComplete}";
                SendMessage(this, settingsArgs);
            }
        }

        /// <summary>
        /// I can't tell from the documentation what the settings return struct looks like, so I'm assuming it looks
        /// like the result for the settings request as shown in the meter developers guide:
        /// 
        ///  "Problems": {
        ///    "TAG_barLabel": "Tried to set value '43.000' in 'Bar Display' ini file,  Actual value(s) are 'Off,1st Mic,2nd Mic,Preamp1,Preamp2,A-MicH,B-MicH,Special (Scud),US December (0),US June (1),UK (2),US December (0)'"
        /// },
        /// "Success": false
        ///
        ///  Note: Based on this response "Problems" is the name inside the failure JObject.
        /// </summary>
        /// <param name="resultMsg"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static string ProcessTransferResult(string resultMsg, JObject result)
        {
            // Appends one line per rejected tag, but only for tags that have an entry in
            // TranslatedStringsFromMeterTags; other rejected tags are left out of the text.
            var newLineStr = Environment.NewLine;

            // Note: this JSON structure is assumed to be as follows:
            // 
            // "Problems": {
            //   "TAG_barLabel": "Tried to set value '43.000' in 'Bar Display' ini file,  Actual value(s) are 'Off,1st Mic,2nd Mic,Preamp1,Preamp2,A-MicH,B-MicH,Special (Scud),US December (0),US June (1),UK (2),US December (0)'"
            // },
            var problems = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(result[ "Problems" ]));

            // Only the loop and the replacements are guarded. The deserialization above runs
            // outside the try, so a malformed "Problems" value throws to the caller. A missing
            // "Problems" leaves the dictionary null, and the foreach then throws inside the try,
            // which gives the generic message.
            try
            {
                // Loop through the problems and apply the reason to the output string
                foreach (var kvp in problems)
                {
                    if (SpartanConstants.TranslatedStringsFromMeterTags.ContainsKey(kvp.Key))
                    {
                        var key = SpartanConstants.TranslatedStringsFromMeterTags[kvp.Key];
                        resultMsg += $"{newLineStr}         {key} -- {kvp.Value}";
                    }
                }

                // Last built-in translation for a couple of key strings
                resultMsg = resultMsg.Replace("Tried to set", AppResources.GIDS_triedToSet);
                resultMsg = resultMsg.Replace("Actual value", AppResources.GIDS_actualValue);
                // Runs over the whole accumulated message, including the text from earlier calls,
                // so an earlier "' " is widened again each time the method runs.
                resultMsg = resultMsg.Replace("' ", "',  "); // This is to add couple extra space after reason string.
            }
            catch (Exception ex)
            {
                resultMsg = "Settings failed to transfer for unknown reason. " +
                    $"Exception occurred while processing failure result.{newLineStr}" +
                    $"Exception: {ex.Message}";
            }

            return resultMsg;
        }

        public delegate void UpdateHandler(PushSpartanSettings push, SettingsPushArgs e);

        public delegate void UpdateHandlerBar(PushSpartanSettings push, ProgressPushArgs e);
    }
}
